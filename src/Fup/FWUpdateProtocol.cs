/*
 * Builds XML command strings for a device firmware-update exchange, sends them through one shared
 * CommandSender and reads XML replies into small response models. Commands that carry download
 * data fill "$(Name)" placeholders from the public properties of an FtpInformation by reflection.
 * CommandSender encodes a command as ASCII and passes it with a tag to
 * UPTK_Extension_Wrapper.WriteToDeviceTAG under a lock, so at most one write goes out at a time;
 * SendAsync does the same on a new thread and only logs failures. Each response class clears its
 * fields, then fills them from a parsed XmlDocument and returns false when the root element is not
 * the one it expects.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using DorroVan.FileTransfer;
using UClassLibrary;
using UPTK_Extension;

namespace DorroVan.Fup
{
	class FWUpdateProtocol
	{
		/// <summary>
		/// These tags go in the commandTag argument of CommandSender.Send; UPDATE_TAG is the
		/// default.
		/// </summary>
		public const string UPDATE_TAG = "&&UPDATE%%";
		public const string RESPONSE_TAG = "&&RESPONSE%%";
		public const string QUERY_TAG = "&&QUERY%%";
		public const string FUP_SERVICE_TAG = "&&FUP_SERVER%%";

        public static CommandSender CmdSender { get { return csInstance; } }
        /// <summary>
        /// Created once at type load, so every caller shares the same send lock.
        /// </summary>
        private static CommandSender csInstance = new CommandSender();

        #region "Formatters"
        
        public static string FormatCmd_GetStatus() {
			return "<command type=\"get_status\"/>";
		}

		/// <summary>
		/// Each placeholder name must equal a public instance property of FtpInformation, or
		/// FormatCmd returns an empty string.
		/// </summary>
		public static string FormatCmd_StartDownload(FtpInformation fupInfo) {
			return FormatCmd("<command type=\"start_download\" fwVersion=\"$(FileVersion)\" protocol=\"$(Protocol)\" url=\"$(DownloadUri)\" size=\"$(FileSize)\"/>", fupInfo);
		}

		public static string FormatCmd_CancelDownload() {
			return "<command type=\"cancel_download\"/>";
		}

		public static string FormatCmd_StartUpdate(FtpInformation fupInfo) {
			return FormatCmd("<command type=\"start_update\" fwVersion=\"$(FileVersion)\"/>", fupInfo);
		}

		public static string FormatCmd_SetFlexOptions() {
			return "<command type=\"set_flex_conf\"/>";
		}

        public static string FormatCmd_Reboot()
        {
            return "<command type=\"reboot\"/>";
        }

        private static string FormatCmd(string strCommand, FtpInformation fupInfo)
        {
            string res = strCommand;
            try
            {
                // No "$(" means nothing to fill, so the command is returned as given, and no
                // reflection is done.
                int startIdx = res.IndexOf("$(");
                if (startIdx < 0) return res;

                var properties = typeof(FtpInformation).GetProperties(BindingFlags.Public | BindingFlags.Instance);
                // Each pass reads the name between the first "$(" and the next ")", replaces every
                // occurrence of that placeholder with the property's ToString() value, then
                // searches again from the start; e.g. "fwVersion=\"$(FileVersion)\"" with
                // FileVersion "1.2" becomes "fwVersion=\"1.2\"".
                while (startIdx >= 0)
                {
                    int endIdx = res.IndexOf(")", startIdx);
                    string propertyName = res.Substring(startIdx + 2, endIdx - (startIdx + 2));
                    var property = properties.Single(x => x.Name == propertyName);
                    res = res.Replace("$(" + property.Name + ")", property.GetValue(fupInfo).ToString());
                    startIdx = res.IndexOf("$(");
                }
            }
            catch
            {
                // A missing ")", an unknown name (Single throws) or a null property value all end
                // here, so callers get an empty string instead of an exception.
                res = string.Empty;
            }
            return res;
        }

        /// <summary>
        /// The DOOR_PHONE device element is always sent; each filter element is added only when its
        /// argument is not null, empty or whitespace, in the fixed order type, revision, model,
        /// UPTK support.
        /// </summary>
        public static string FormatCmd_IpervoiceGetDevices(string devType, string devRevision, string devModel, string devUptkSupport)
        {
            string cmd = "<command type=\"get_devices\">";
            cmd += "<device>DOOR_PHONE</device>";
            
            if (!string.IsNullOrWhiteSpace(devType))            cmd += string.Format("<dev_type>{0}</dev_type>", devType);
            if (!string.IsNullOrWhiteSpace(devRevision))        cmd += string.Format("<revision>{0}</revision>", devRevision);
            if (!string.IsNullOrWhiteSpace(devModel))           cmd += string.Format("<model>{0}</model>",  devModel);
            if (!string.IsNullOrWhiteSpace(devUptkSupport))     cmd += string.Format("<uptk_inside>{0}</uptk_inside>", devUptkSupport);

            cmd += "</command>";
            return cmd;
        }

		#endregion

		#region "Response Models"
		
        internal class CommandSender
        {
            private object m_sendLock = new object();

            /// <summary>
            /// Returns the wrapper's code as is; SendAsync treats 0 as success, and any exception
            /// from encoding or the write becomes 2222.
            /// </summary>
            public int Send(string formattedCmd, string localMac, string targetIp, string targetMac, string commandTag = UPDATE_TAG)
            {
                int ret;
                try
                {
                    byte[] toSend = Encoding.ASCII.GetBytes(formattedCmd);
                    lock (m_sendLock) {
                        ret = UPTK_Extension_Wrapper.WriteToDeviceTAG(toSend, toSend.Length, targetMac, commandTag, targetIp, true, localMac, true);
                    }
                }
                catch
                {
                    ret = 2222;
                }
                return ret;
            }


            /// <summary>
            /// Starts a new thread on each call and does not wait for it, so a failure only reaches
            /// the log, named by target MAC or, when that is empty, by IP.
            /// </summary>
            public void SendAsync(string formattedCmd, string localMac, string targetIp, string targetMac, string commandTag)
            {
                Thread sendThread = new Thread(() =>
                {
                    var retVal = Send(formattedCmd, localMac, targetIp, targetMac, commandTag);
                    if (retVal != 0) Utils.LogV((string.IsNullOrEmpty(targetMac) ? targetIp : targetMac) + " Tx Error = " + retVal);
                });
                sendThread.Start();
            }
        }

		/// <summary>
		/// Filled from the installed, update and mode children of a status root element; anything
		/// not present in the XML stays empty or zero.
		/// </summary>
		internal class GetStatusResponse
		{
			public string InstalledVersion { get; private set; }
			public string BaseVersion { get; private set; }
			public string ModeValue { get; private set; }
			public string ModeOptions { get; private set; }
			public string DownloadStatus { get; private set; }
			public string DownloadReason { get; private set; }
			public double DownloadProgress { get; private set; }
			public string DownloadedVersion { get; private set; }


			public const string DownloadStatus_NO_DOWNLOAD = "NO_DOWNLOAD";
			public const string DownloadStatus_STARTING = "STARTING";
			public const string DownloadStatus_RUNNING = "RUNNING";
			public const string DownloadStatus_COMPLETED = "COMPLETED";
			public const string DownloadStatus_INTERRUPTED = "INTERRUPTED";
			public const string DownloadStatus_SOURCE_NOT_FOUND = "SOURCE_NOT_FOUND";
			public const string DownloadStatus_ABORTED = "ABORTED";
			public const string DownloadStatus_BAD_FILE = "BAD_FILE";

			public string UpdateResult { get; private set; }
			/// <summary>
			/// Compared with the upper-cased installationResult attribute, so "installed" in the
			/// reply also counts as success.
			/// </summary>
			public bool UpdateResultSuccess { get { return UpdateResult == "INSTALLED"; } }
			public bool UpdateResultFailed { get { return UpdateResult == "FAILED"; } }

			public GetStatusResponse()
			{
				ResetData();
			}

			private void ResetData()
			{
				InstalledVersion = string.Empty;
				BaseVersion = string.Empty;
				ModeValue = string.Empty;
				ModeOptions = string.Empty;
				DownloadStatus = string.Empty;
				DownloadReason = string.Empty;
				DownloadProgress = 0;
				DownloadedVersion = string.Empty;
				UpdateResult = string.Empty;
			}

			public bool FromXML(XmlDocument xml)
			{
				// Clearing first keeps values from an earlier parse from surviving when the same
				// object is reused.
				ResetData();

				try
				{
					// A document with no root element throws here and the outer catch returns
					// false; a wrong root name also returns false.
					if (xml.DocumentElement.Name != "status") return false;

					// Each section has its own try, so an error in one section keeps what the
					// others read and the method still returns true.
					try
					{
						XmlNode installedNode = xml.DocumentElement.SelectSingleNode("installed");
						if (installedNode != null)
						{
							foreach (XmlAttribute attr in installedNode.Attributes)
							{
								if (attr.Name == "fwVersion") InstalledVersion = attr.Value;
								else if (attr.Name == "baseVersion") BaseVersion = attr.Value;
							}
						}
					}
					catch {  }
					try
					{
						XmlNode updateNode = xml.DocumentElement.SelectSingleNode("update");
						if (updateNode != null)
						{
							foreach (XmlAttribute attr in updateNode.Attributes)
							{
								if (attr.Name == "fwVersion") DownloadedVersion = attr.Value;
								else if (attr.Name == "download") DownloadStatus = attr.Value.ToUpper();
								else if (attr.Name == "reason") DownloadReason = attr.Value;
								else if (attr.Name == "progress")
								{
									// TryParse sets the value to 0 on failure, so an empty, signed
									// or unreadable progress gives 0.
									double parsedDouble = 0;
									if (!string.IsNullOrWhiteSpace(attr.Value))
									{
										var parseStyle = System.Globalization.NumberStyles.AllowDecimalPoint
											| System.Globalization.NumberStyles.AllowLeadingWhite
											| System.Globalization.NumberStyles.AllowTrailingWhite;
										// A comma is turned into a point before parsing with en-US
										// rules, so "45,5" and "45.5" both give 45.5.
										double.TryParse(attr.Value.Replace(',', '.'), parseStyle, new System.Globalization.CultureInfo("en-US"), out parsedDouble);
									}
									DownloadProgress = parsedDouble;
								}
								else if (attr.Name == "installationResult") UpdateResult = attr.Value.ToUpper();
							}
						}
					}
					catch {  }
					try
					{
						XmlNode modeNode = xml.DocumentElement.SelectSingleNode("mode");
						if (modeNode != null)
						{
							foreach (XmlAttribute attr in modeNode.Attributes)
							{
								if (attr.Name == "value") ModeValue = attr.Value;
								else if (attr.Name == "options") ModeOptions = attr.Value;
							}
						}
					}
					catch { }
				}
				catch
				{
					return false;
				}
				return true;
			}
		}

		internal class StartUpdateResponse
		{
			public string Result { get; private set; }
			public bool ResultSuccess { get { return Result == "SUCCESS"; } }
			public bool ResultFailed { get { return Result == "FAILED"; } }
			public string UpdatingVersion { get; private set; }

			public StartUpdateResponse()
			{
				ResetData();
			}

			private void ResetData()
			{
				Result = string.Empty;
				UpdatingVersion = string.Empty;
			}

			/// <summary>
			/// A "started" root gives SUCCESS and "failed_to_start" gives FAILED; if fwVersion is
			/// then missing, the lookup throws and false is returned, but Result has already been
			/// set.
			/// </summary>
			public bool FromXML(XmlDocument xml)
			{
				ResetData();

				try
				{
					if (xml.DocumentElement.Name == "started")
					{
						Result = "SUCCESS";
						UpdatingVersion = xml.DocumentElement.Attributes["fwVersion"].InnerText;
					}
					else if (xml.DocumentElement.Name == "failed_to_start")
					{
						Result = "FAILED";
						UpdatingVersion = xml.DocumentElement.Attributes["fwVersion"].InnerText;
					}
					else
					{
						return false;
					}
				}
				catch
				{
					return false;
				}
				return true;
			}
		}

		internal class SetFlexConfResponse
		{
			public string Result { get; private set; }
			public bool ResultSuccess { get { return Result == "SUCCESS"; } }
			public bool ResultFailed { get { return Result == "FAILED"; } }

			public SetFlexConfResponse()
			{
				ResetData();
			}

			private void ResetData()
			{
				Result = string.Empty;
			}

			public bool FromXML(XmlDocument xml)
			{
				ResetData();

				try
				{
					if (xml.DocumentElement.Name != "set_flex_conf") return false;

					// Upper-cased so a lower-case result still matches ResultSuccess or
					// ResultFailed; a missing result attribute throws and the method returns
					// false.
					Result = xml.DocumentElement.Attributes["result"].InnerText.ToUpper();
				}
				catch
				{
					return false;
				}
				return true;
			}
		}
		#endregion
	}
}
