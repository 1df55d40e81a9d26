/*
 * Names the three line-break sequences a text can use: LF, CR LF, CR.
 */
namespace MultiGitGui.Core.Text;

public enum LineEndingKind
{
    Lf,
    CrLf,
    Cr
}
