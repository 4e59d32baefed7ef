/*
 * Signature for work that Rexec.Start runs on a thread-pool thread, given the Rexec and a state
 * object.
 */
namespace Briderix.Telnet
{
	public delegate	void	RexecThreadStart(Rexec rexec, object state);
}
