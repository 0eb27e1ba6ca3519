using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// Resolves a COM ProgID. A runtime without COM (Mono) throws NotImplementedException from
    /// Type.GetTypeFromProgID; there the program's own class with that [ProgId] stands in.
    /// </summary>
    internal static class ComActivation
    {
        public static Type GetTypeFromProgId(string progId)
        {
            try
            {
                return Type.GetTypeFromProgID(progId, true);
            }
            catch (NotImplementedException)
            {
                return typeof(ComActivation).Assembly.GetTypes().FirstOrDefault(type =>
                           type.GetCustomAttributes(typeof(ProgIdAttribute), false)
                               .Cast<ProgIdAttribute>().Any(attribute => attribute.Value == progId))
                       ?? throw new COMException("Class not registered: " + progId, unchecked((int)0x80040154));
            }
        }
    }
}
