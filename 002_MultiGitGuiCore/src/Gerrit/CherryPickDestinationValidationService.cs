/*
 * Declares a class taking an IGerritChangeApi through its primary constructor.
 */
namespace MultiGitGui.Core.Gerrit;

using MultiGitGui.Core.Models;

public sealed class CherryPickDestinationValidationService(IGerritChangeApi gerrit) {
}
