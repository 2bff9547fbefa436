// Linker test input for --i18n: an I18N group assembly with one encoding, built into
// tests/Inputs/bin/i18n so that only runs that search there find it.
namespace I18N.West
{
    public class CP1252 : System.Text.Encoding
    {
        public CP1252() { }
    }

    internal class Unused
    {
    }
}
