/*
 * Gives the agent a monotonic millisecond count from Platform.NowMs.
 */
namespace AspHost
{
	internal sealed partial class AspHostAgent
	{
		/// <summary>
		/// 当前毫秒计时
		/// </summary>
		private static long CurrentTicks()
		{
			return Platform.NowMs();
		}
	}
}
