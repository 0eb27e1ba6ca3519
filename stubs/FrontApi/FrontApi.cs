// Stand-in for the POS front end's plugin API assembly (Resto.Front.Api.V7 or .V8), which this
// machine lacks. stubs/pack.sh compiles it under either name; see README.
using System;

namespace Resto.Front.Api
{
    /// <summary>What the front end loads from a plugin folder.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }
}
