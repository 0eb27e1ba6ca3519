// Stand-in for the SyviVel screen plugin, built by stubs/pack.sh against the stand-in
// Resto.Front.Api.V7 or .V8; see README.
using Resto.Front.Api;

namespace RenviNo.SyrvePOS.SyviVelScreenPlugin
{
    public sealed class SyviVelScreenPlugin : IFrontPlugin
    {
        public void Dispose()
        {
        }
    }
}
