/*
 * Three priority levels with implicit values 0, 1 and 2, in that order.
 */
namespace SyreTo.Core.Models;

public enum ProcessingPriority
{
    Low,
    Medium,
    High
}
