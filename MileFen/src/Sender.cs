/*
 * Gathers host system details for the library's key/value log and sends queued statistics records
 * to a server from a background thread. Sender.MainProc wakes about once a second and, under
 * m_Lock, decides from the last sync time, a tick-count deadline and the state set by callers
 * whether a send is due. It then calls SendProc, which first obtains a client id if none is stored
 * and then posts JSON packets built from the library's records until none remain. When a security
 * key is configured, Security wraps each packet in a binary frame, encrypting it with AES-CBC and
 * checking it with an MD5 digest, both keyed from the key, the client id and a counter. SystemInfo
 * picks a branch by platform and logs OS, hardware, locale and display values.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using System.Windows.Forms;

namespace MileFen {
	public delegate bool FeedDayInfoDelegate(MileFen Lib);
	public delegate void LogDelegate(string str);

	/// <summary>
	/// Holds one request/response buffer in m_Data with a read/write cursor in m_Pos shared by the
	/// Get/Set helpers, so calls on one instance must not overlap.
	/// </summary>
	internal class Security {

		private string m_Key;
		private MD5 m_Md5;
		private byte[] m_Data;
		private int m_Pos;
		
		public Security(string key) {
			m_Key = key;
			m_Md5 = MD5.Create();
		}
		
		/// <summary>
		/// The key is the MD5 of the ASCII text secret + cid (or "ffffffff" when cid is null) +
		/// counter string, and the same 16 bytes serve as the IV. Both sides must build this exact
		/// string. With Zeros padding, decrypted output can carry trailing zero bytes, which is why
		/// SendPacket trims by a stored length.
		/// </summary>
		public RijndaelManaged GetRijndaelManaged(string secretKey, string cid, string sec_counter) {
			byte[] bytes = Encoding.ASCII.GetBytes(secretKey + (cid == null ? "ffffffff" : cid) + sec_counter);
			byte[] key = m_Md5.ComputeHash(bytes);
			RijndaelManaged result = new RijndaelManaged();
			result.Mode = CipherMode.CBC;
			result.Padding = PaddingMode.Zeros;
			result.KeySize = 128;
			result.BlockSize = 128;
			result.Key = key;
			result.IV = key;
			return result;
		}

		/// <summary>
		/// Reads len bytes little-endian from the cursor and advances it; for example, bytes 0x10,
		/// 0x02 with len 2 give 0x0210 = 528.
		/// </summary>
		private int GetNum(int len) {
			int res = 0;
			for (int i = 0; i < len; i++) {
				res = res | ((m_Data[m_Pos++] & 255) << (i << 3));
			}
			return res;
		}
		
		private string GetStr(int len) {
			string result = Encoding.UTF8.GetString(m_Data, m_Pos, len);
			m_Pos += len;
			return result;
		}
		
		/// <summary>
		/// Copies the next 16 bytes (an encrypted digest) and advances the cursor by 16.
		/// </summary>
		private byte[] GetMd5() {
			byte[] result = new byte[16];
			Buffer.BlockCopy(m_Data, m_Pos, result, 0, 16);
			m_Pos += 16;
			return result;
		}

		/// <summary>
		/// Writes the low len bytes of num little-endian; for example, 300 with len 2 writes 0x2C
		/// then 0x01.
		/// </summary>
		private void SetNum(int num, int len) {
			for (int i = 0; i < len; i++) {
				m_Data[m_Pos++] = (byte) (num & 255);
				num >>= 8;
			}
		}
		
		/// <summary>
		/// Compares only the first 16 bytes, so both arrays need at least that length.
		/// </summary>
		private bool CmpMd5(byte[] md5_1, byte[] md5_2) {
			for (int i = 0; i < 16; i++) {
				if (md5_1[i] != md5_2[i]) return false;
			}
			return true;
		}
		
		/// <summary>
		/// Frame layout, the same for request and reply: 2-byte status, 2-byte application-id
		/// length, 2-byte cid length, 4-byte plaintext length, 16-byte encrypted MD5, application
		/// id, cid, ciphertext. Returns the decrypted reply text, or null for a short reply, a
		/// nonzero status, bad lengths or a digest mismatch; network errors from UploadData
		/// propagate.
		/// </summary>
		public string SendPacket(WebClient web, MileFen lib, string packet, string cid, string sec_counter) {
			web.Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
			
			RijndaelManaged rm = GetRijndaelManaged(m_Key, cid, sec_counter);
			// ASCII gives one byte per char, so packet.Length written below equals the plaintext
			// byte count.
			byte[] data = Encoding.ASCII.GetBytes(packet);
			byte[] md5 = m_Md5.ComputeHash(data);
			
			// Zero padding rounds the ciphertext up to whole 16-byte blocks, e.g. 40 bytes become
			// 48; the 16-byte digest is already aligned and stays 16 bytes, which the fixed copy
			// below relies on.
			data = rm.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
			md5 = rm.CreateEncryptor().TransformFinalBlock(md5, 0, md5.Length);
			string apid = lib.GetApplicationId();
			
			// 24 + 2 is the 26-byte fixed header (2+2+2+4+16); for example, an 8-char application
			// id, a 10-char cid and 48 bytes of ciphertext give 92 bytes.
			int datalen = 24 + 2 + apid.Length + (cid == null ? 0 : cid.Length) + data.Length;
			m_Data = new byte[datalen];
			m_Pos = 0;
			SetNum(0, 2);
			SetNum(apid.Length, 2);
			SetNum(cid == null ? 0 : cid.Length, 2);
			SetNum(packet.Length, 4);
			
			Buffer.BlockCopy(md5, 0, m_Data, m_Pos, 16);
			m_Pos += 16;

			Buffer.BlockCopy(Encoding.ASCII.GetBytes(apid), 0, m_Data, m_Pos, apid.Length);
			m_Pos += apid.Length;
			if (cid != null) {
				Buffer.BlockCopy(Encoding.ASCII.GetBytes(cid), 0, m_Data, m_Pos, cid.Length);
				m_Pos += cid.Length;
			}
			
			Buffer.BlockCopy(data, 0, m_Data, m_Pos, data.Length);
			
			// The reply replaces the request buffer and is parsed from offset 0 with the same
			// layout.
			m_Data = web.UploadData(lib.GetUrl(), m_Data);
			
			m_Pos = 0;
			// A reply shorter than the fixed 26-byte header cannot be parsed.
			if (m_Data.Length < 26) return null;
			
			int error = GetNum(2);
			if (error != 0) return null;
			
			int apidlen = GetNum(2);
			int cidlen = GetNum(2);
			int packetlen = GetNum(4);
			md5 = GetMd5();
			// Skips the echoed application id and cid to reach the ciphertext.
			m_Pos += apidlen + cidlen;
			
			int rmlen = m_Data.Length - m_Pos;
			// The rest must hold at least packetlen bytes and whole cipher blocks; for example,
			// packetlen 40 with 48 bytes remaining passes.
			if (rmlen < 0 || rmlen < packetlen || (rmlen % 16) != 0) return null;
			
			data = rm.CreateDecryptor().TransformFinalBlock(m_Data, m_Pos, rmlen);
			// Each TransformFinalBlock uses a fresh transform starting from the key-as-IV,
			// mirroring how the body and the digest were encrypted separately on the way out.
			md5 = rm.CreateDecryptor().TransformFinalBlock(md5, 0, 16);
			
			// Hashing only packetlen bytes drops the zero padding before comparing with the
			// sender's digest.
			byte[] res_md5 = m_Md5.ComputeHash(data, 0, packetlen);
			if (!CmpMd5(res_md5, md5)) return null;
			
			return Encoding.UTF8.GetString(data, 0, packetlen);
		}
	}
	
	public class Sender {
		
		/// <summary>
		/// Idle means nothing is pending; WaitStart waits for m_NextStart; Start means a send is
		/// due; Sending is held while SendProc runs; WaitDayInfo and DayInfoFinished bracket a
		/// day-info feed that completes later through FeedInfoFinished.
		/// </summary>
		public enum SenderState {
			Idle,
			WaitStart,
			Start,
			Sending,
			WaitDayInfo,
			DayInfoFinished
		}
		
		/// <summary>
		/// Normal requests carry headers plus record arrays; TempCid and Cid requests carry only
		/// version and application id plus a cidRequest object.
		/// </summary>
		public enum RequestType {
			Normal,
			TempCid,
			Cid
		};
		
		private const string c_Version = "1.1";
		
		private MileFen m_StatLib;
		private Config m_Config;
		
		// ertekei
		private SenderState m_State;
		/// <summary>
		/// Deadline in Environment.TickCount units, stored as uint and compared with TickCount cast
		/// the same way.
		/// </summary>
		private uint m_NextStart;
		/// <summary>
		/// True while a daily send cycle runs; cleared, with m_LastSync stamped, when SendProc
		/// finds no more data.
		/// </summary>
		internal bool m_SendingDayInfo;
		/// <summary>
		/// Set once day info has been fed for the current cycle, so FeedDayInfo isn't asked again
		/// before the cycle ends.
		/// </summary>
		internal bool m_DayInfoPresents;

		/// <summary>
		/// Guards state changes made by caller threads against those made by MainProc.
		/// </summary>
		private object m_Lock;
		/// <summary>
		/// Signalled only by Exit, to end the one-second wait in MainProc early.
		/// </summary>
		private ManualResetEvent m_Event;
		private WebClient m_Wc;
		private Security m_Security;
		/// <summary>
		/// Set by CreateRequest to four fifths of the maximum packet size using integer division;
		/// for example, 10003 gives 10003/5*4 = 8000.
		/// </summary>
		private int m_PacketTreshold;
		/// <summary>
		/// A pending packet split around the "sended" value, so a retry after a failure resends the
		/// same records with a fresh send time.
		/// </summary>
		internal string m_Packet1;
		internal string m_Packet2;
		
		private Thread m_Thread;
		
		// belso valtozok
		private bool m_Running;
		/// <summary>
		/// On the first pass, a daily send starts whenever the date differs from the last sync,
		/// ignoring the configured hour and minute.
		/// </summary>
		private bool m_FirstCheck;
		private DateTime m_Epoch;

		internal void SetState(SenderState state) {
			m_State = state;
		}
		
		internal bool IsIdle() {
			return m_State == SenderState.Idle;
		}

		/// <summary>
		/// The thread is created here but only started by Start, so Start must run once before
		/// anything is sent.
		/// </summary>
		internal Sender(MileFen statlib, Config config) {
			m_StatLib = statlib;
			m_Config = config;

			m_Running = true;
			m_FirstCheck = true;

			m_Lock = new object();
			m_Event = new ManualResetEvent(false);
			
			m_State = SenderState.Idle;
			m_SendingDayInfo = false;
			m_DayInfoPresents = false;
			
			m_Thread = new Thread(MainProc);
			
			m_Epoch = new DateTime(2015, 1, 1);
		}
		
		/// <summary>
		/// With send set, the deadline is "now", so the first MainProc pass moves WaitStart to
		/// Start. Calling this twice would start the same Thread twice, which throws.
		/// </summary>
		internal void Start(bool send) {
			if (send) {
				m_NextStart = (uint) Environment.TickCount;
				SetState(SenderState.WaitStart);
			}
			m_Thread.Start();
		}
		
		/// <summary>
		/// Schedules a send one send interval from now, but only from Idle; a pending or running
		/// send is left as it is.
		/// </summary>
		internal void StartWaiting() {
			lock (m_Lock) {
				if (m_State == SenderState.Idle) {
					m_NextStart = (uint) Environment.TickCount;
					m_NextStart += (uint) m_StatLib.GetSendInterval();
					SetState(SenderState.WaitStart);
				}
			}
		}
		
		/// <summary>
		/// Forces an immediate send from Idle or WaitStart; other states are unchanged.
		/// </summary>
		internal void StartSending() {
			lock (m_Lock) {
				if (m_State == SenderState.Idle || m_State == SenderState.WaitStart) {
					SetState(SenderState.Start);
				}
			}
		}
		
		/// <summary>
		/// Clears m_Running so the MainProc and SendProc loops end, wakes the wait and cancels
		/// pending web client operations; it doesn't wait for the thread.
		/// </summary>
		internal void Exit() {
			m_Running = false;
			m_Event.Set();
			if (m_Wc != null) {
				m_Wc.CancelAsync();
			}
			m_Security = null;
		}
		
		/// <summary>
		/// Lets a send proceed after FeedDayInfo returned false; MainProc then treats day info as
		/// present.
		/// </summary>
		internal void FeedInfoFinished() {
			lock (m_Lock) {
				if (m_State == SenderState.WaitDayInfo || m_State == SenderState.Start) {
					SetState(SenderState.DayInfoFinished);
				}
			}
		}
		
		/// <summary>
		/// For Normal requests the headers object is closed here and the caller appends record
		/// arrays. The feed-creation time is written once and then reset to MinValue, so only the
		/// next packet carries it.
		/// </summary>
		private JsonWriter CreateRequest(RequestType type) {
			JsonWriter json = new JsonWriter();
			m_PacketTreshold = m_StatLib.GetPacketMaxSize() / 5 * 4;
			json.AddObject("headers");
			json.Add("v", c_Version);
			json.Add("tid", m_StatLib.GetApplicationId());
			if (type == RequestType.Normal) {
				json.Add("cid", m_Config.m_Cid);
				// Empty placeholder; SendProc splits the text just after this value's opening
				// quote to insert the send time.
				json.Add("sended", "");
				PutTimeStamp(json, m_StatLib.m_FeedDayInfoCreated);
				m_StatLib.m_FeedDayInfoCreated = DateTime.MinValue;
				string tz;
				if (m_StatLib.m_FakeTz == null) {
					// Offset in whole signed minutes, e.g. UTC+1:30 gives "+90" and UTC-5 gives
					// "-300".
					TimeSpan offs = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
					int iOffs = (int) offs.TotalMinutes;
					if (iOffs < 0) {
						tz = string.Format("-{0}", -iOffs);
					} else {
						tz = string.Format("+{0}", iOffs);
					}
				} else {
					tz = m_StatLib.m_FakeTz;
				}
				json.Add("tz", tz);
				// Override fields are added only when the library has them set.
				if (m_StatLib.m_FakeCountry != null) {
					json.Add("f_cnt", m_StatLib.m_FakeCountry);
				}
				if (m_StatLib.m_FakeRegion != null) {
					json.Add("f_reg", m_StatLib.m_FakeRegion);
				}
				if (m_StatLib.m_FakeCity != null) {
					json.Add("f_cit", m_StatLib.m_FakeCity);
				}
				if (m_StatLib.m_HasFakeDate) {
					json.Add("f_dat", m_StatLib.m_FakeDate.ToString("dd-MM-yyyy"));
				}
				json.EndLevel();
				
				
			} else {
				// Cid requests close the headers right away; isTemp marks the first step of the
				// secured handshake.
				json.EndLevel();
				json.AddObject("cidRequest");
				if (type == RequestType.TempCid) {
					json.Add("isTemp", true);
				}
				json.EndLevel();
			}
			return json;
		}
		
		/// <summary>
		/// Posts text unencrypted as text/plain and ignores any WebException; used only after an
		/// HTTP error status when no security key is set.
		/// </summary>
		private void SendPlainText(string text) {
			try {
				m_Wc.Headers[HttpRequestHeader.ContentType] = "text/plain";
				m_Wc.UploadString(m_StatLib.GetUrl(), text);
			} catch (WebException) {
			}
		}
		
		/// <summary>
		/// Puts the sender back into WaitStart with a deadline one try interval ahead, which also
		/// ends the SendProc loop.
		/// </summary>
		private void SetErrorInterval() {
			uint interval = (uint) m_StatLib.GetTryInterval();
			m_NextStart = (uint) Environment.TickCount;
			m_NextStart += interval;
			SetState(SenderState.WaitStart);
		}
		
		/// <summary>
		/// Writes seconds since m_Epoch as uppercase hex, e.g. 3600 s gives "E10"; MinValue means
		/// there is no stamp, and the key is omitted.
		/// </summary>
		private void PutTimeStamp(JsonWriter writer, DateTime stamp) {
			if (stamp == DateTime.MinValue) return;
			TimeSpan dif = stamp - m_Epoch;
			writer.Add("ti", ((int) dif.TotalSeconds).ToString("X"));
		}
		
		/// <summary>
		/// Runs on the sender thread in the Sending state. Without a stored cid it first obtains
		/// one; any failure schedules a retry and returns. Then it loops while the state stays
		/// Sending, building a packet from records up to the size threshold, sending it and reading
		/// the reply's id. Without security the cid request is one JSON post. With security, a
		/// TempCid request uses counter "0" and no cid, and its cid and challenge then key the real
		/// Cid request.
		/// </summary>
		private void SendProc() {
			m_Wc = new WebClient();
			if (m_StatLib.GetSecurity() != null) {
				m_Security = new Security(m_StatLib.GetSecurity());
			} else {
				m_Security = null;
			}
			if (m_Config.m_Cid == null || m_Config.m_Cid.Equals(string.Empty)) {
				try {
					JsonReader reader = new JsonReader();
					string res;
					if (m_Security == null) {
						JsonWriter json = CreateRequest(RequestType.Cid);
						string text = json.GetResult();
						m_Wc.Headers[HttpRequestHeader.ContentType] = "application/json";
						res = m_Wc.UploadString(m_StatLib.GetUrl(), text);
					} else {
						JsonWriter json = CreateRequest(RequestType.TempCid);
						string text = json.GetResult();
						res = m_Security.SendPacket(m_Wc, m_StatLib, text, null, "0");
						if (res == null) throw new SystemException("Authorization failed.");
						// Exit may have run during the upload, so the handshake stops here.
						if (!m_Running) return;
						
						string cid = null;
						string challenge = null;
						
						bool bok = reader.GetFirst(res);
						while (bok) {
							if (reader.m_Key.Equals("cid")) cid = reader.m_Val;
							else if (reader.m_Key.Equals("challenge")) challenge = reader.m_Val;
							bok = reader.GetNext();
						}
						
						// Both values are needed to key the second request; a missing one ends up
						// in the retry path below.
						if (cid == null || challenge == null) throw new SystemException("Cid or challenge missing.");
						
						json = CreateRequest(RequestType.Cid);
						text = json.GetResult();
						res = m_Security.SendPacket(m_Wc, m_StatLib, text, cid, challenge);
						if (res == null) throw new SystemException("Authorization failed.");
					}
					// The first "cid" in the reply is stored with the counter reset to 0 and
					// saved, so later secured packets start from counter "0".
					bool bok2 = reader.GetFirst(res);
					while (bok2) {
						if (reader.m_Key.Equals("cid")) {
							m_Config.m_Cid = reader.m_Val;
							m_Config.m_SecCounter = 0;
							m_StatLib.SaveConfig();
							break;
						}
						bok2 = reader.GetNext();
					}
					if (m_Config.m_Cid == null || m_Config.m_Cid.Equals(string.Empty)) {
						SetErrorInterval();
						m_Wc.Dispose();
						return;
					}
				} catch {
					SetErrorInterval();
					m_Wc.Dispose();
					return;
				}
			}
			
			if (!m_Running) return;
			
			if (m_Config.m_Cid != null && !m_Config.m_Cid.Equals(string.Empty)) {
				// The loop ends when the state leaves Sending: SetErrorInterval moves it to
				// WaitStart, and an empty batch moves it to Idle. After an HTTP error status, the
				// state stays Sending and the next batch is tried.
				while (m_State == SenderState.Sending) {
					JsonWriter json = null;
					bool hasData = false;

					// A pending packet from a failed attempt is resent before any new records are
					// read.
					if (m_Packet1 == null) {
						RecordData data = m_StatLib.GetRecords();
						int recCount = data.RecordTypesCount();
						hasData = false;
						json = CreateRequest(RequestType.Normal);
						bool packetFull = false;
						// Each record type with data becomes an array named by the type, one
						// object per record. Once the JSON reaches the threshold, reading stops,
						// that array is left open here and the remaining types wait for a later
						// packet.
						for (int i = 0; i < recCount && !packetFull; i++) {
							if (data.RecordTypeHasData(i)) {
								json.AddArray(data.RecordTypesGetName(i));
								Record record = data.RecordGet(i);
								while (record != null) {
									hasData = true;
									json.AddObject(null);
									PutTimeStamp(json, record.m_Time);
									record.ToJson(json);
									json.EndLevel();
									if (m_PacketTreshold <= json.GetActSize()) {
										packetFull = true;
										break;
									}
									record = data.RecordGet(i);
								}
								if (!packetFull) json.EndLevel();
							}
						}
					} else {
						hasData = true;
					}
					if (hasData) {
						string text = null;
						try {
							if (json != null) {
								text = json.GetResult();
								// `"sended":"` is 10 chars, so m_Packet1 ends with the opening
								// quote and m_Packet2 starts with the closing one; without the
								// marker the text is sent unchanged.
								int pos = text.IndexOf("\"sended\":\"");
								if (pos < 0) {
									m_Packet1 = text;
									m_Packet2 = null;
								} else {
									pos += 10;
									m_Packet1 = text.Substring(0, pos);
									m_Packet2 = text.Substring(pos, text.Length - pos);
								}
							}
							
							string res;
							if (m_Packet2 == null) {
								text = m_Packet1;
							} else {
								// The send time is recomputed on each attempt as hex seconds since
								// m_Epoch.
								TimeSpan dif = DateTime.Now - m_Epoch;
								text = m_Packet1 + ((int) dif.TotalSeconds).ToString("X") + m_Packet2;
							}
							if (m_Security == null) {
								m_Wc.Headers[HttpRequestHeader.ContentType] = "application/json";
								res = m_Wc.UploadString(m_StatLib.GetUrl(), text);
							} else {
								// The counter goes out as lowercase hex, e.g. 255 gives "ff", and
								// feeds the key derivation.
								string sec_counter = m_Config.m_SecCounter.ToString("x");
								res = m_Security.SendPacket(m_Wc, m_StatLib, text, m_Config.m_Cid, sec_counter);
								if (res == null) throw new SystemException("Authorization failed.");
							}
							// The pending packet is dropped once any reply has arrived.
							m_Packet1 = null;
							m_Packet2 = null;
							bool bOk;
							JsonReader jr = new JsonReader();
							bOk = jr.GetFirst(res);
							while (bOk) {
								// Only the first "id" key is used. A reply of "0" under security
								// advances the counter, which wraps to 0 after 2000000000. A reply
								// of "112" clears the cid and counter, so the next SendProc
								// requests a new cid, and throws so the catch schedules a retry.
								if (jr.m_Key.Equals("id")) {
									if (jr.m_Val.Equals("0") && m_Security != null) {
										++m_Config.m_SecCounter;
										if (m_Config.m_SecCounter > 2000000000) m_Config.m_SecCounter = 0;
										m_StatLib.SaveConfig();
									}
									if (jr.m_Val.Equals("112")) {
										m_Config.m_SecCounter = 0;
										m_Config.m_Cid = null;
										m_StatLib.SaveConfig();
										throw new SystemException("Unknown probe on server.");
									}
									break;
								}
								bOk = jr.GetNext();
							}
						} catch (Exception e) {
							// HTTP error status: without security the text is also posted as plain
							// text, and the packet is dropped. Any other failure keeps the pending
							// packet and schedules a retry.
							if (e is WebException && ((WebException) e).Status == WebExceptionStatus.ProtocolError) {
								if (m_StatLib.GetSecurity() == null && text != null) {
									SendPlainText(text);
								}
								m_Packet1 = null;
								m_Packet2 = null;
							} else {
								SetErrorInterval();
							}
						}
					} else {
						// No data left: the sender goes Idle, and a daily cycle is marked complete
						// by stamping m_LastSync and saving the config.
						SetState(SenderState.Idle);
						if (m_SendingDayInfo) {
							m_SendingDayInfo = false;
							m_DayInfoPresents = false;
							m_Config.m_LastSync = DateTime.Now;
							m_StatLib.SaveConfig();
						}
						break;
					}
				}
			}

			if (m_Wc != null) {
				m_Wc.Dispose();
				m_Wc = null;
			}

			if (m_Security != null) {
				m_Security = null;
			}
		}
		
		/// <summary>
		/// A daily send is due when the date differs from m_LastSync and either this is the first
		/// check, the gap is negative or over 24 hours, or the clock has passed the configured
		/// time. For example, with last sync yesterday at 10:00, a configured time of 09:30 and now
		/// 09:45, the gap is 23.75 h and 9:45 ≥ 9:30, so it starts.
		/// </summary>
		private void MainProc() {
			while (m_Running) {
				bool bCanSend = false;

				lock (m_Lock) {
					if (m_State == SenderState.Idle || m_State == SenderState.WaitStart) {
						bool bStart = false;
						if (!m_SendingDayInfo) {
							DateTime now = DateTime.Now;
							if (!now.Date.Equals(m_Config.m_LastSync.Date)) {
								if (m_FirstCheck) {
									bStart = true;
								} else {
									double hours = (now - m_Config.m_LastSync).TotalHours;
									if (hours < 0 || hours > 24) {
										bStart = true;
									} else if (now.Hour > m_Config.m_Hour || (now.Hour == m_Config.m_Hour && now.Minute >= m_Config.m_Min)) {
										bStart = true;
									}
								}
							}
							if (bStart) {
								if (m_State == SenderState.Idle) {
									SetState(SenderState.Start);
								}
								m_SendingDayInfo = true;
							}
						}
						
						// The interval or retry deadline from StartWaiting or SetErrorInterval has
						// passed.
						if (m_State == SenderState.WaitStart && m_NextStart <= (uint) Environment.TickCount) {
							m_State = SenderState.Start;
						}
					}
					m_FirstCheck = false;
				}

				if (m_State == SenderState.Start) {
					// A daily cycle needs day info fed first; if FeedDayInfo returns false, the
					// state waits in WaitDayInfo until FeedInfoFinished.
					if (m_SendingDayInfo && !m_DayInfoPresents) {
						if (m_StatLib.FeedDayInfo()) {
							bCanSend = true;
							m_DayInfoPresents = true;
						} else {
							// kaptunk null-t, hatha olyan fv. keri, aki azt vissza tudja jelezni
							lock (m_Lock) {
								if (m_State == SenderState.Start) {
									SetState(SenderState.WaitDayInfo);
								}
							}
						}
					} else {
						bCanSend = true;
					}
				}
				
				if (m_State == SenderState.DayInfoFinished) {
					m_DayInfoPresents = true;
					bCanSend = true;
				}

				if (bCanSend) {
					// mehet a kuldes
					SetState(SenderState.Sending);
					SendProc();
				}

				// wait for exit
				m_Event.WaitOne(1000);
			}
		}
	}
	
	internal static class SystemInfo {

		/// <summary>
		/// Size of the zeroed native buffer passed to uname and of its managed copy.
		/// </summary>
		private const int maxUnameLength = 8192;

		// uname eredmenyenek parameterei, az UnixFillVars tolti fel unix alatt
		private static string unixSysname;
		private static string unixNodename;
		private static string unixRelease;
		private static string unixVersion;
		private static string unixMachine;

		/// <summary>
		/// Called only on the Unix and MacOSX branches of LogSysinfo.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("libc", EntryPoint = "uname")]   
		private static extern int uname(IntPtr buf);

		private static void Log(MileFen lib, string s, string val) {
			lib.LogKeyval(s, val);
		}

		private static void Log(MileFen lib, string s, int val) {
			lib.LogKeyval(s, val);
		}

		/// <summary>
		/// Lists the installed framework entries under the NDP key whose names start with "v", as
		/// "name version; " or "name version SPn; ". Entries without an Install value are listed
		/// directly, and Install "1" entries need an SP value here. When Version is empty, the
		/// subkeys are listed instead.
		/// </summary>
		private static string GetVersionFromRegistry() {
			var builder = new StringBuilder();
			using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, ""))
			using (Microsoft.Win32.RegistryKey ndpKey = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\")) {
				foreach (string versionKeyName in ndpKey.GetSubKeyNames()) {
					if (versionKeyName.StartsWith("v")) {
						Microsoft.Win32.RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName);
						string version = (string) versionKey.GetValue("Version", "");
						string sp = versionKey.GetValue("SP", "").ToString();
						string install = versionKey.GetValue("Install", "").ToString();
						if (install == "") {
							builder.Append(versionKeyName);
							builder.Append(" ");
							builder.Append(version);
							builder.Append("; ");
						} else if (sp != "" && install == "1") {
							builder.Append(versionKeyName);
							builder.Append(" ");
							builder.Append(version);
							builder.Append(" SP");
							builder.Append(sp);
							builder.Append("; ");
						}
						if (version == "") {
							foreach (string subKeyName in versionKey.GetSubKeyNames()) {
								Microsoft.Win32.RegistryKey subKey = versionKey.OpenSubKey(subKeyName);
								version = (string) subKey.GetValue("Version", "");
								if (version != "") sp = subKey.GetValue("SP", "").ToString();
								install = subKey.GetValue("Install", "").ToString();
								if (install == "") builder.Append(versionKeyName + "  " + version + "; ");
								else if (sp != "" && install == "1") builder.Append(subKeyName + "  " + version + "  SP" + sp + "; ");
								else if (install == "1") builder.Append(subKeyName + "  " + version + "; ");
								subKey.Close();
							}
						}
						versionKey.Close();
					}
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// Runs a WMI query on the class and returns the named property of the first instance as
		/// text, or "unknown" when there are no instances or any step throws.
		/// </summary>
		public static string GetComponent(string hwclass, string syntax) {
			try {
				using (ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM " + hwclass))
				using (ManagementObjectCollection moc = mos.Get())
				foreach (ManagementObject mo in moc) {
					return Convert.ToString(mo[syntax]);
				}
			} catch {
			}
			return "unknown";
		}

		/// <summary>
		/// Same query as GetComponent, but it parses the value as a long, giving 0 for unparsable
		/// text, no instances or errors.
		/// </summary>
		public static long GetComponentLong(string hwclass, string syntax) {
			try {
				using (ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM " + hwclass))
				using (ManagementObjectCollection moc = mos.Get())
				foreach (ManagementObject mo in moc) {
					long iret = 0;
					string s = Convert.ToString(mo[syntax]);
					try {
						iret = Int64.Parse(s);
					} catch {
						iret = 0;
					}
					return iret;
				}
			} catch {
			}
			return 0;
		}

		/// <summary>
		/// Returns false so LogSysinfo skips its generic OS name and version.
		/// </summary>
		internal static bool LogWindows(MileFen lib) {
			string osname = JCS.OSVersionInfo.Name + " " + JCS.OSVersionInfo.Edition;
			if (JCS.OSVersionInfo.ServicePack != string.Empty) {
				osname = osname + " " + JCS.OSVersionInfo.ServicePack;
			}
			Log(lib, "Sys.Osname", osname);
			Log(lib, "Sys.Osversion", JCS.OSVersionInfo.VersionString);
			Log(lib, "Sys.Biosver", GetComponent("Win32_BIOS", "Name"));
			Log(lib, "Sys.Proctype", GetComponent("Win32_Processor", "Name"));
			Log(lib, "Sys.Procfreqv", (int) GetComponentLong("Win32_Processor", "CurrentClockSpeed"));
			// Logged as the text of the full long value rather than through the int overload.
			Log(lib, "Sys.Physram", GetComponentLong("Win32_ComputerSystem", "TotalPhysicalMemory").ToString());
			Log(lib, "Sys.Virtram", (int) GetComponentLong("Win32_OperatingSystem", "TotalVirtualMemorySize"));
			Log(lib, "Sys.Dotnetver", GetVersionFromRegistry());
			return false;
		}


		/// <summary>
		/// Skips zero bytes from offset, then returns the ASCII text up to the next zero and leaves
		/// offset on that zero for the next call. For example, "Linux\0\0host\0" gives "Linux" with
		/// offset 5, then "host". Returns null if no terminating zero comes before maxUnameLength.
		/// </summary>
		public static string AsciiBytesToString(byte[] buffer, ref int offset) {
			while (offset < maxUnameLength) {
				if (buffer[offset] != 0) break;
				++offset;
			}
			for (int i = offset; i < maxUnameLength; i++) {
				if (buffer[i] == 0) {
					int ret = offset;
					offset = i;
					return Encoding.ASCII.GetString(buffer, ret, i - ret);
				}
			}
			return null;
		}

		/// <summary>
		/// Zeroing the buffer first makes unwritten bytes act as separators, so the five utsname
		/// fields are read in order by skipping zero runs. The buffer is freed in finally even if
		/// uname throws, and the fields stay null when the call fails.
		/// </summary>
		internal static void UnixFillVars(MileFen lib) {
			IntPtr ptr = IntPtr.Zero;
			byte[] data = null;
			try {
				ptr = Marshal.AllocHGlobal(maxUnameLength);
				for (int i = 0; i < maxUnameLength; i++) {
					Marshal.WriteByte(ptr, i, 0);
				}
				if (uname(ptr) == 0) {
					data = new byte[maxUnameLength];
					Marshal.Copy(ptr, data, 0, maxUnameLength);
				}
			} catch {
				data = null;
			} finally {
				if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
			}
			if (data != null) {
				int offset = 0;
				unixSysname = AsciiBytesToString(data, ref offset);
				unixNodename = AsciiBytesToString(data, ref offset);
				unixRelease = AsciiBytesToString(data, ref offset);
				unixVersion = AsciiBytesToString(data, ref offset);
				unixMachine = AsciiBytesToString(data, ref offset);
			}
			try {
				// Counter from the Mono runtime; any failure, such as a missing category, just
				// skips this value.
				PerformanceCounter pc = new PerformanceCounter("Mono Memory", "Total Physical Memory");
				Log(lib, "Sys.Physram", pc.RawValue.ToString());
			} catch {
			}
			if (unixMachine != null) {
				Log(lib, "Sys.Proctype", unixMachine);
			}
		}
		
		/// <summary>
		/// A uname system name of "Darwin" marks a Mac.
		/// </summary>
		private static bool IsRunningOnMac() {
			if (unixSysname == null) return false;
			return unixSysname.Equals("Darwin");
		}

		/// <summary>
		/// Scans /etc files matching the pattern, stripping one pair of quotes from values.
		/// PRETTY_NAME wins at once, e.g. PRETTY_NAME="Example OS 1" gives "Example OS 1".
		/// Otherwise DISTRIB_DESCRIPTION plus DISTRIB_RELEASE are used, possibly from different
		/// files, and otherwise the last line without '='. Returns null if nothing matches.
		/// </summary>
		private static string LinuxReadFiles(string pattern) {
			string[] files = Directory.GetFiles("/etc", pattern);
			string prettyName = null;
			string description = null;
			string release = null;
			string notKey = null;
			foreach (string path in files) {
				StreamReader sr;
				try {
					sr = new StreamReader(path);
				} catch {
					continue;
				}
				while (!sr.EndOfStream) {
					string line = sr.ReadLine();
					if (line != null && !line.Equals(string.Empty)) {
						int eqPos = line.IndexOf("=");
						if (eqPos >= 0 && eqPos + 1 < line.Length) {
							string key = line.Substring(0, eqPos);
							string val = line.Substring(eqPos + 1);
							key = key.Trim();
							val = val.Trim();
							if (val.Length > 0 && val[0] == '"') val = val.Substring(1);
							if (val.Length > 0 && val[val.Length - 1] == '"') val = val.Substring(0, val.Length - 1);
							if (key.Equals("DISTRIB_DESCRIPTION")) {
								description = val;
								continue;
							} else if (key.Equals("DISTRIB_RELEASE")) {
								release = val;
								continue;
							} else if (key.Equals("PRETTY_NAME")) {
								prettyName = val;
								break;
							}
						} else if (eqPos < 0) {
							notKey = line;
						}
					}
				}
				sr.Close();
				if (prettyName != null) {
					return prettyName;
				}
			}
			if (prettyName != null) {
				return prettyName;
			}
			if (description != null) {
				return release == null ? description : description + " " + release;
			}
			return notKey;
		}

		/// <summary>
		/// Tries narrower file patterns first and logs the OS version only if one of them yields
		/// text.
		/// </summary>
		internal static bool LogLinux(MileFen lib) {
			string val = unixSysname != null ? unixSysname : "Linux";
			if (unixVersion != null) {
				val = val + " " + unixVersion;
			}
			Log(lib, "Sys.Osname", val);
			string pretty = LinuxReadFiles("os-release");
			if (pretty == null) pretty = LinuxReadFiles("*-release");
			if (pretty == null) pretty = LinuxReadFiles("*release*");
			if (pretty != null) {
				Log(lib, "Sys.Osversion", pretty);
			}
			return false;
		}

		/// <summary>
		/// Prefers the uname version string and falls back to the runtime's OS version.
		/// </summary>
		internal static bool LogMacOSX(MileFen lib) {
			Log(lib, "Sys.Osname", "Mac OSX");
			string res = null;
			if (unixVersion != null) {
				res = unixVersion;
			} else {
				res = Environment.OSVersion.Version.ToString();
			}
			Log(lib, "Sys.Osversion", res);
			return false;
		}
		
		/// <summary>
		/// Each platform branch returns false, so the generic OS name and version are logged only
		/// for platforms not listed in the switch. Processor and core counts both come from
		/// ProcessorCount. The timezone is formatted as signed hours and two-digit minutes, e.g.
		/// -330 minutes gives "-5:30". The display count falls back to 1 and the resolution to 0
		/// when the queries throw.
		/// </summary>
		internal static void LogSysinfo(MileFen lib) {	
			string s;
			bool bNeedAll = true;
			PlatformID platform = Environment.OSVersion.Platform;
			switch (platform) {
				case PlatformID.Win32S:
				case PlatformID.Win32Windows:
				case PlatformID.Win32NT:
				case PlatformID.WinCE:
					bNeedAll = LogWindows(lib);
					break;
				case PlatformID.Unix:
					UnixFillVars(lib);
					if (IsRunningOnMac()) {
						bNeedAll = LogMacOSX(lib);
					} else {
						bNeedAll = LogLinux(lib);
					}
					break;
				case PlatformID.MacOSX :
					UnixFillVars(lib);
					bNeedAll = LogMacOSX(lib);
					break;
			}
			if (bNeedAll) {
				Log(lib, "Sys.Osname", Environment.OSVersion.ToString());
				Log(lib, "Sys.Osversion", Environment.OSVersion.Version.ToString());
			}
			Log(lib, "Sys.Ostype", Environment.Is64BitOperatingSystem ? "64 bits" : "32 bits");
			Log(lib, "Sys.Procnum", Environment.ProcessorCount);
			Log(lib, "Sys.Corenum", Environment.ProcessorCount);
			Log(lib, "Sys.Lang", CultureInfo.InstalledUICulture.ThreeLetterISOLanguageName);
			Log(lib, "Sys.Locale", CultureInfo.CurrentCulture.Name);
			TimeSpan offs = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
			int iOffs = (int) offs.TotalMinutes;
			if (iOffs < 0) s = string.Format("-{0}:{1:00}", -iOffs / 60, (-iOffs % 60)); else s = string.Format("+{0}:{1:00}", iOffs / 60, (iOffs % 60)); 
			Log(lib, "Sys.Timezone", s);
			try {
				Log(lib, "Sys.Vcardcount", Screen.AllScreens.Length);
			} catch {
				Log(lib, "Sys.Vcardcount", 1);
			}

			try {
				Log(lib, "Sys.Resolutionx", SystemInformation.PrimaryMonitorSize.Width);
				Log(lib, "Sys.Resolutiony", SystemInformation.PrimaryMonitorSize.Height);
			} catch {
				Log(lib, "Sys.Resolutionx", 0);
				Log(lib, "Sys.Resolutiony", 0);
			}
		}
	}
}
