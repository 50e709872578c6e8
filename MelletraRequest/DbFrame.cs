/*
 * Holds one frame row as read by getFramesToSend; state holds a FrameState value as an int.
 */
namespace MelletraRequest
{
	public class DbFrame
	{
		public long id;
		public int frameSize;
		public byte[] frame;
		public long timestamp;
		public int state;
		
		public DbFrame (long id, int frameSize, byte[] frame, long timestamp, int state)
		{
			this.id = id;
			this.frameSize = frameSize;
			this.frame = frame;
			this.timestamp = timestamp;
			this.state = state;
		}
	}
}
