/*
 * Message payloads of the bridge. Each is a positional record: its parameter names, camelCase,
 * are the JSON property names the page reads.
 */
namespace Bridge;

// "serverReport"
internal sealed record ServerReport<T>(T report);

// "mergeBusy"
internal sealed record BusyState<T>(T busy);

// "fiveMLocations"
internal sealed record LocationList<T>(T locations);
