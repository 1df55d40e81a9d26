/*
 * Enumerates five dependency attempt step kinds, from Checkout through Push.
 */
namespace MultiGitGui.Core.Gerrit;


public enum DependencyAttemptStepKind {
  Checkout,
  CherryPick,
  RestackRebase,
  Save,
  Push
}
