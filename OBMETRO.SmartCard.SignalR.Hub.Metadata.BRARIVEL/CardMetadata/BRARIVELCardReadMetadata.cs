using System;
using OBMETRO.SmartCard.SignalR.Hub.Interfaces;
using OBMETRO.SmartCard.Communication.API;
using OBMETRO.SmartCard.Metadata.BRARIVEL;
using System.Text;

namespace OBMETRO.SmartCard.SignalR.Hub.Metadata.BRARIVEL.CardMetadata
{
	/// <summary>
	/// Gives applet layouts for BRARIVEL cards; each property builds fresh metadata on every read.
	/// </summary>
	public class BRARIVELCardReadMetadata : ISmartCardReadMetadata
	{
		//ISmartCardReadMetadata implementation

		public AppletMetadata PrimaryAppletMetadata
		{
			get
			{
				return new BRARIVELMetadata().PrimaryAppletMetadata;
			}
		}

		public AppletMetadata SkillsightAppletMetadata
		{
			get
			{
				return new BRARIVELMetadata().SkillSightAppletMetadata;
			}
		}

        public AppletMetadata ThirdPartyAppletMetadata
        {
            get
            {
                return new BRARIVELMetadata().ThirdPartyAppletMetadata;
            }
        }

        /// <summary>
        /// Same match as the syncer: hex pairs read as characters; an odd-length ATR throws.
        /// </summary>
        public bool CanReadCard(string atr)
		{
			//return true if the ATR is a BRARIVEL ATR
			StringBuilder atrText = new StringBuilder();

			for (int i = 0; i < atr.Length; i += 2)
			{
				string s = atr.Substring(i, 2);

				atrText.Append(Convert.ToChar(Convert.ToUInt32(s, 16)));
			}

			// Matches "BRARIVEL" anywhere in the decoded text, case-sensitively.
			if (atrText.ToString().Contains("BRARIVEL"))
			{
				//it is a BRARIVEL card
				return true;
			}
			else
			{
				return false;
			}
		}
	}
}
