/*
 * Contract for three async methods, each returning a sequence of SampleOrder items.
 */
using SyreTo.Winui3.Models;

namespace SyreTo.Winui3.Contracts.Services;

public interface ISampleDataService
{
    Task<IEnumerable<SampleOrder>> GetContentGridDataAsync();
    Task<IEnumerable<SampleOrder>> GetGridDataAsync();
    Task<IEnumerable<SampleOrder>> GetListDetailsDataAsync();
}
