/*
 * Defines a positional record that pairs a list of file strings with a timestamp.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ObreVia.Foundation;

/// <summary>
/// Record equality compares Files by list reference, not by its contents.
/// </summary>
public sealed record ReopenAfterUpdate(List<string> Files, DateTimeOffset Date);
