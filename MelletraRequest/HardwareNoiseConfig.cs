/*
 * Holds one device's noise-test settings read from a JSON object and, when active and its period
 * has passed, queues noise and signal-strength queries into NoiseManager. updateObject parses the
 * settings and restarts the period timer. isTimeToQueryNoise fires on the first check and then
 * once per period, and addCommandsToQueue builds the commands.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace MelletraRequest
{
	public class HardwareNoiseConfig
	{
		protected JObject m_obj = null;
		protected bool m_first = true;
		protected int[] m_channels = null;
		protected bool m_active = false;
		protected long m_period = 0;
		protected long m_noise_test_per_channel_count = 0;
		protected long m_signal_strength_test_count = 0;



		protected Stopwatch m_periodWatch = null;

		public HardwareNoiseConfig()
		{
		}

		public JObject getObject()
		{
			return m_obj;
		}

		public void updateObject(JObject obj)
		{
			try
			{
				m_obj = obj;
				m_periodWatch = new Stopwatch();
				m_periodWatch.Start();
				m_active = ((string)m_obj["hwnc_state"])=="ACTIVE";
				// hwnc_period is given in minutes: "5" gives 300000 ms.
				m_period = Convert.ToInt64((string)m_obj["hwnc_period"]) * 60 * 1000;
				m_noise_test_per_channel_count = Convert.ToInt64((string)m_obj["hwnc_noise_test_per_channel_count"]);
				m_signal_strength_test_count = Convert.ToInt64((string)m_obj["hwnc_signal_strength_test_count"]);
				// Channels are comma-separated hex: "0B,1A" gives 11 and 26; an empty string
				// leaves no channels.
				string channels = (string)m_obj["hwnc_channels_to_test"];
				m_channels = new int[0];
				if(channels.Length>0)
				{
					string []splitChannels = channels.Split(',');
					if(splitChannels.Length>0)
					{
						m_channels = new int[splitChannels.Length];
						for(int i = 0; i<splitChannels.Length;++i)
						{
							m_channels[i] = Convert.ToInt32(splitChannels[i],16);
						}
					}
				}

			}
			catch(Exception e)
			{
				m_active = false; // no queries on a config that could not be read
				MelletraLog.LogError(e.ToString());
			}
		}

		public bool isTimeToQueryNoise()
		{
			if(m_active)
			{
				// Active is only set by updateObject, which also creates the watch.
				if(m_first || m_periodWatch.ElapsedMilliseconds >= m_period)
				{
					m_periodWatch.Reset();
					m_periodWatch.Start();
					m_first = false;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// In each round it queues one noise query per channel, then one signal query while any
		/// remain; leftover signal queries follow at the end. Channels [1,2] with 2 rounds and 3
		/// signal queries give N1 N2 S N1 N2 S S.
		/// </summary>
		protected void addCommandsToQueue()
		{
			long signalQueryCount = m_signal_strength_test_count;

			for (int i = 0; i < m_noise_test_per_channel_count; ++i) {
				for (int j = 0; j < m_channels.Length; ++j) {
					NoiseManager.instance.addNoiseQueryCmd (m_obj,m_channels[j]);
				}

				if(signalQueryCount>0)
				{
					NoiseManager.instance.addSignalQueryCmd(m_obj);
					signalQueryCount--;		
				}
			}

			while(signalQueryCount>0)
			{
				NoiseManager.instance.addSignalQueryCmd(m_obj);
				signalQueryCount--;		
			}
		}

		public void update()
		{
			if(isTimeToQueryNoise())
			{
				addCommandsToQueue();
			}
		}

		public int getChannelsCount()
		{
			return m_channels.Length;
		}

		public int[] getChannels()
		{
			return m_channels;
		}

		public long getPeriod()
		{
			return m_period;
		}

		public long getNoiseQueryPerChannelCount()
		{
			return m_noise_test_per_channel_count;
		}

		public long getSignalStrengthQueryCount()
		{
			return m_signal_strength_test_count;
		}
		public bool isActive() {
			return m_active;
		}
	}

}
