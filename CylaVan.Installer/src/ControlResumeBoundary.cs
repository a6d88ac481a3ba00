/*
 * Declares two enumerations of named stages: control resume boundaries and package journal
 * transitions.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using Ralbevia.Updates;
namespace CylaVan.Installer;

enum ControlResumeBoundary { KernelConfirmed,Created,Armed,OutcomeRecorded }
enum PackageJournalTransition { CreateStep,ArmStep,NativeOutcome }
