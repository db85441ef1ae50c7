/// <summary>
/// Pairs a call id with its media state as a raw integer.
/// </summary>
public class MediaStateInfo
{
	public int callId;
	public int state;

	public MediaStateInfo(int callId, int mediaState)
	{
		this.callId = callId;
		this.state = mediaState;
	}
}
