/*
 * Immutable pair of identifier strings, compared by value as a positional record.
 */
using System.Text.Json;

namespace SwiftPack.Views;

internal record GraphSettings(string ClientId, string TenantId);
