/*
 * Possible session states; Unknown, value 0, is the default.
 */
namespace CodexTab {
 public enum SessionState {
  Unknown=0,
  Idle=1,
  Working=2,
  Attention=3,
  Done=4,
  Error=5,
 }
}
