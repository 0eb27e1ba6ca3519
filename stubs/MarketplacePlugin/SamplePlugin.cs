// Stand-in for a marketplace plugin, built by stubs/pack.sh against the stand-in
// Resto.Front.Api.V7 or .V8 under the assembly name it is given; see README.
using Resto.Front.Api;

namespace SyviVel.Samples
{
    public sealed class SamplePlugin : IFrontPlugin
    {
        public void Dispose()
        {
        }
    }
}
