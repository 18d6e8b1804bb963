using System;
using System.Collections;

namespace Evmelix.Update
{
    /// <summary>
    /// Support script event: puts the browser's page setup back to IePageSettings' defaults (no
    /// margins, header or footer; shrink to fit) and reports what it found and what it did.
    /// </summary>
    public class ResetIePageSettings : ISupportScriptEvent
    {
        public string Fire(Hashtable parameters)
        {
            Registry.IePageSettings before = Registry.GetIePageSettings();
            if (!Registry.SetIePageSettings(new Registry.IePageSettings()))
                return "The browser page setup could not be reset.";

            return "Browser page setup reset to no margins, header or footer, shrink to fit" +
                (before == null ? "." : string.Format(" (was margins {0}/{1}/{2}/{3}, header \"{4}\", footer \"{5}\", shrink to fit {6}).",
                    before.MarginTop, before.MarginBottom, before.MarginLeft, before.MarginRight, before.Header, before.Footer, before.ShrinkToFit ? "on" : "off"));
        }
    }
}
