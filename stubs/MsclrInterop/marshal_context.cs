// Stand-in for msclr::interop::marshal_context, Visual C++'s string-marshalling helper (outside
// code that a C# build cannot have). The compiled handlers only create and dispose it around their
// bodies; nothing is marshalled through it, so it holds nothing to release.
using System;

namespace msclr.interop
{
    public sealed class marshal_context : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
