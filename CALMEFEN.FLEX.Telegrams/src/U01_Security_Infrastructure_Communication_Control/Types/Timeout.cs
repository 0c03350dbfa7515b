/*
 * Pairs a self-cancelling token with a matching UTC deadline, so callers can cancel waits or poll
 * the time left; disposing releases the token source.
 */
#nullable enable
namespace U01_Security_Infrastructure_Communication_Control.Types;

public record Timeout : IDisposable
{
	private readonly CancellationTokenSource CancellationTokenSource;

	private readonly DateTime DateTime;

	public CancellationToken Token => CancellationTokenSource.Token;

	/// <summary>
	/// The value goes negative once the deadline passes, and IsExpired treats that the same as
	/// zero.
	/// </summary>
	public int RemainingMilliseconds => (int)(DateTime - DateTime.UtcNow).TotalMilliseconds;

	public bool IsExpired => RemainingMilliseconds <= 0;

	public Timeout(int milliseconds)
	{
		CancellationTokenSource = new CancellationTokenSource(milliseconds);
		DateTime = DateTime.UtcNow.AddMilliseconds(milliseconds);
	}

	public void Dispose()
	{
		CancellationTokenSource.Dispose();
	}
}
