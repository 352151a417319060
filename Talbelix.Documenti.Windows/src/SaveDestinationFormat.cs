/*
 * Record pairing a save format's filter index with its display name and file extension.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

internal sealed record SaveDestinationFormat(int FilterIndex, string Name, string Extension);
