/*
 * Enumerates three output formats, DOCX, PDF and XPS, numbered zero to two.
 */
namespace ZalviVia.Libraries
{
    public enum OutputOptionsEnum
    {
        DOCX = 0,
        PDF = 1,
        XPS = 2
    }
}
