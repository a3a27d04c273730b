/*
 * Holds item IDs, empty by default, and optional start and end dates.
 */
using System;
using System.Collections.Generic;

namespace SyreTo.Core.Ipc;

public class PrioritizeItemsDto
{
    public List<long> ItemIds { get; set; } = new();
    public DateTime? DateRangeStart { get; set; }
    public DateTime? DateRangeEnd { get; set; }
}
