namespace SyreTo.Winui3.Models;

/// <summary>An order in the sample lists of ISampleDataService.</summary>
public class SampleOrder
{
}
