/*
 * Pairs a workflow model JSON object with its adapter routes and an optional parent object.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Ralbevia.Foundation;

public sealed record LabVersionedWorkflowModel(JsonObject Model,ActionAdapterRoute[] Routes,JsonObject? Parent=null);
