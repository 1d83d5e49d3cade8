// Stand-in for the Stopwatch of the device's Quarerio.Public library: it hands on to
// System.Diagnostics.Stopwatch.
namespace Quarerio.Public
{
	public class Stopwatch
	{
		public void Reset()
		{
			m_stopwatch.Reset();
		}

		public void Start()
		{
			m_stopwatch.Start();
		}

		public long ElapsedMilliseconds
		{
			get
			{
				return m_stopwatch.ElapsedMilliseconds;
			}
		}

		private System.Diagnostics.Stopwatch m_stopwatch = new System.Diagnostics.Stopwatch();
	}
}
