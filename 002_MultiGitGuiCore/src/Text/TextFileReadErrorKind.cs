/*
 * Kinds of result a text-file read can report, with None meaning no error.
 */
namespace MultiGitGui.Core.Text;

public enum TextFileReadErrorKind
{
    None,
    Missing,
    Io,
    Binary,
    Encoding
}
