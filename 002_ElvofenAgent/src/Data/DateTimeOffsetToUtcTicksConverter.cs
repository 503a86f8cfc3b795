using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Elvofen.Agent.Data;

/// <summary>
/// Stores a DateTimeOffset as its UTC ticks, so instants order and compare in SQL the way they do
/// in time. The offset isn't kept: values come back in UTC.
/// </summary>
public sealed class DateTimeOffsetToUtcTicksConverter() : ValueConverter<DateTimeOffset, long>(
    value => value.UtcTicks,
    ticks => new DateTimeOffset(ticks, TimeSpan.Zero));
