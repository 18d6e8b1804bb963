// Stand-in for MDEncryptedString, the maker's cipher for fields of the DBF files that the content
// update reads. Nothing here tells what that cipher is, and its only path (DBF files read through
// the Visual FoxPro OLE DB provider, then written to SQL Server) cannot run on this machine, so
// Decrypt refuses rather than pass the encrypted text on as if it were plain.
using System;

namespace Evmelix.Update
{
    public static class MDEncryptedString
    {
        public static string Decrypt(string value)
        {
            throw new NotSupportedException("The DBF field cipher is not available in this build.");
        }
    }
}
