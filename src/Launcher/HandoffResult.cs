/*
 * Names three ways a handoff can end: done, timed out, or game exited.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Windows.Forms;

namespace FreeStyle.Launcher {
 enum HandoffResult { Done, TimedOut, GameExited }
}
