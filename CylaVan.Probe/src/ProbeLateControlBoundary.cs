/*
 * Declares two immutable records: one holds a bundle's directory, input path, input SHA-256 and
 * member count, the other an exit code, three counts and step file names.
 */
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;

internal sealed record NativeLateControlBundle(string Directory, string InputPath, string InputSha256, int Members);

internal sealed record LateControlBoundaryShape(int ExitCode, int PriorOutcomes, int MissingOriginals, int Reconciled, string[] StepFiles);
