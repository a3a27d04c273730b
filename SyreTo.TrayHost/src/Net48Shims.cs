// Net48Shims: what the linked Core sources call and Serilog's .NET Framework build lacks.
// Serilog 4.4.0 ships Log.CloseAndFlushAsync only for .NET 6 and later; on net48 the same flush
// runs synchronously. Declared in namespace SyreTo so that Core's SyreTo.Core.Logging sees it.
using System.Threading.Tasks;

namespace SyreTo
{
    internal static class Net48Shims
    {
        extension(Serilog.Log)
        {
            public static ValueTask CloseAndFlushAsync()
            {
                Serilog.Log.CloseAndFlush();
                return default;
            }
        }
    }
}
