/*
 * The contract for converters that turn a source string into a GeneratorResult for a language
 * code.
 */
namespace it.fendania.MateMitica.Converter
{
    public interface Generator
    {
        GeneratorResult Generate(string src, string langCode);
    }

}
