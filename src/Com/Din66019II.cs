/*
 * Builds and checks telegrams for a serial protocol in which numbers travel as uppercase hex ASCII
 * digits and frames end in a control byte plus an XOR block check character. The two encoders
 * write into a 64-byte buffer in this order: an optional EOT with a two-digit slave address, STX
 * for write requests only, the service as the letter 'G' plus its number, a rolling IID digit,
 * fixed-width parameter fields, ETX for writes or ENQ for reads, and finally the BCC. The IID is
 * returned in ServResult.reference so that the check methods can match replies. Those methods
 * classify the start of a receive buffer and set usedLength, and DecodeRdValues then reads the
 * service's fields at fixed offsets.
 */
using System;

namespace Aldario.Com {
	internal class Din66019II
	{
		const int ENCBUFLEN = 64;

		/* Telegrammaufbau */
		const byte STX = 2;
		const byte ETX = 3;
		const byte EOT = 4;
		const byte ENQ = 5;
		const byte ACK = 6;
		const byte NAK = 21;

		/* Telegramme Applikationsdaten */
		byte iid;

		/* Objektmethoden */
		internal Din66019II() { }

		/* Telegramme kodieren */
		private byte GetNextIid()
		{
			// The IID runs from 1 to 15 and wraps back to 1, so it is never 0. The lock makes each
			// increment and read one step when encoders run on several threads.
			lock (this)
			{
				iid++;
				if (iid > 0x0f)
					iid = 0x01;
				return (iid);
			}
		}

		/// <summary>
		/// Only the low nibble is used. Digits above 9 are moved past the ASCII gap to uppercase
		/// letters: 11 gives '0'+11 = 59, then 59+7 = 66, which is 'B'.
		/// </summary>
		private byte IToA(byte val)
		{
			val &= 0x0f;
			var ival = val + '0';
			if (ival > '9')
				ival += 'A' - 0x0a - '0';
			return ((byte)ival);
		}

		private void EnterByte(ref byte[] tbuf, ref int ofs, byte val)
		{
			tbuf[ofs++] = IToA((byte)((val >> 4) & 0x0f));
			tbuf[ofs++] = IToA((byte)(val & 0x0f));
		}

		/// <summary>
		/// Fields are written most significant nibble first at a fixed width of 2, 4 or 8 digits,
		/// so negative values appear in two's complement, for example -1 as a word is "FFFF".
		/// </summary>
		private void EnterWord(ref byte[] tbuf, ref int ofs, short val)
		{
			tbuf[ofs++] = IToA((byte)((val >> 12) & 0x0f));
			tbuf[ofs++] = IToA((byte)((val >> 8) & 0x0f));
			tbuf[ofs++] = IToA((byte)((val >> 4) & 0x0f));
			tbuf[ofs++] = IToA((byte)(val & 0x0f));
		}

		private void EnterDWord(ref byte[] tbuf, ref int ofs, int val)
		{
			tbuf[ofs++] = IToA((byte)((val >> 28) & 0x0f));
			tbuf[ofs++] = IToA((byte)((val >> 24) & 0x0f));
			tbuf[ofs++] = IToA((byte)((val >> 20) & 0x0f));
			tbuf[ofs++] = IToA((byte)((val >> 16) & 0x0f));
			tbuf[ofs++] = IToA((byte)((val >> 12) & 0x0f));
			tbuf[ofs++] = IToA((byte)((val >> 8) & 0x0f));
			tbuf[ofs++] = IToA((byte)((val >> 4) & 0x0f));
			tbuf[ofs++] = IToA((byte)(val & 0x0f));
		}

		/* Telegramm entschluesseln */
		private byte AtoNib(byte b)
		{
			// This is the inverse of IToA. A value more than 15 above '0' is taken as a letter and
			// moved down by 7, and the result is masked to 0..15, so any byte yields a nibble
			// without error. For example, 'B' gives 18, then 11.
			short val;
			val = (short)(b - '0');
			if (val > 0x0f)
				val -= 'A' - 0x0a - '0';
			return ((byte)(val & 0x0f));
		}

		private byte AtoByte(byte[] buf, int ofs)
		{
			// The multi-digit decoders read a fixed number of digits from ofs, most significant
			// first, without checking the characters or the buffer length.
			int b;
			short val;

			b = buf[ofs++] - '0';
			if (b > 0x0f)
				b -= 'A' - 0x0a - '0';
			val = (short)(b << 4);
			b = buf[ofs++] - '0';
			if (b > 0x0f)
				b -= 'A' - 0x0a - '0';
			val += (short)(b);
			return ((byte)(val & 0x000ff));
		}

		private short AtoInt16(byte[] buf, int ofs)
		{
			int b;
			short val;

			b = buf[ofs++] - '0';
			if (b > 0x0f)
				b -= 'A' - 0x0a - '0';
			// val is a short, so a top digit of 8 or more gives a negative result. "FFFF" steps
			// through -4096, -256 and -16 to -1, matching EnterWord.
			val = (short)(b << 12);
			b = buf[ofs++] - '0';
			if (b > 0x0f)
				b -= 'A' - 0x0a - '0';
			val += (short)(b << 8);
			b = buf[ofs++] - '0';
			if (b > 0x0f)
				b -= 'A' - 0x0a - '0';
			val += (short)(b << 4);
			b = buf[ofs++] - '0';
			if (b > 0x0f)
				b -= 'A' - 0x0a - '0';
			val += (short)(b);
			return (val);
		}
		private int AtoInt32(byte[] buf, int ofs)
		{
			int b;
			int val;

			b = buf[ofs++] - '0';
			if (b > 0x0f)
				b -= 'A' - 0x0a - '0';
			val = b << 28;
			b = buf[ofs++] - '0';
			if (b > 0x0f)
				b -= 'A' - 0x0a - '0';
			val += b << 24;
			b = buf[ofs++] - '0';
			if (b > 0x0f)
				b -= 'A' - 0x0a - '0';
			val += b << 20;
			b = buf[ofs++] - '0';
			if (b > 0x0f)
				b -= 'A' - 0x0a - '0';
			val += b << 16;
			b = buf[ofs++] - '0';
			if (b > 0x0f)
				b -= 'A' - 0x0a - '0';
			val += b << 12;
			b = buf[ofs++] - '0';
			if (b > 0x0f)
				b -= 'A' - 0x0a - '0';
			val += b << 8;
			b = buf[ofs++] - '0';
			if (b > 0x0f)
				b -= 'A' - 0x0a - '0';
			val += b << 4;
			b = buf[ofs++] - '0';
			if (b > 0x0f)
				b -= 'A' - 0x0a - '0';
			val += b;
			return (val);
		}

		// Telegramm sichern
		private byte MakeBcc(ref byte[] buf)
		{
			int b;
			byte ofs;
			byte bcc;

			// The start scan stops at STX, so the sum begins after it. Otherwise it stops at the
			// first byte above 'F', the service letter of a read request, and steps back one so
			// that the letter is included. Because ofs is a byte, a letter at index 0 makes the
			// step back wrap to 255, and the next increment returns it to 0.
			bcc = 0;
			ofs = 0;
			do
			{
				if (buf[ofs] == STX)
					break;
				else if (buf[ofs] > 'F')
				{
					ofs--;
					break;
				}
				else
					ofs++;
			} while (ofs <= 20);
			// The XOR runs up to and including the first ETX or ENQ, or stops at index 71.
			do
			{
				ofs++;
				bcc ^= buf[ofs];
			} while (buf[ofs] != ETX && buf[ofs] != ENQ && ofs <= 70);
			b = bcc & 0x00ff;
			// Sums below 0x20 are lifted by 0x20, so the BCC is never a control byte. For example,
			// an XOR of 0x05 becomes 0x25.
			if (b < 0x20)
				b += 0x20;
			return ((byte)b);
		}

		// Telegramm Pruefsumme pruefen (Response)
		private bool CheckBcc(byte[] buf, int len)
		{
			int b;
			int ofs;
			bool found = false;

			// This mirrors MakeBcc on a reply. The sum starts after STX, or at the first byte of
			// 'G' or above. The XOR includes the ETX or ENQ, which must appear before the last
			// byte so that the BCC byte compared after it lies within len.
			ofs = 0;
			while (true)
			{
				if (buf[ofs] == STX)
				{
					ofs++;
					break;
				}
				else if (buf[ofs] >= 'G')
					break;
				else if (ofs >= len)
					return (false);
				else
					ofs++;
			}
			if (ofs >= len)
				return (false);
			b = 0;
			do
			{
				b ^= buf[ofs];
				if (buf[ofs] == ETX || buf[ofs] == ENQ)
				{
					found = true;
					break;
				}
				ofs++;
			} while (ofs < len - 1);
			if (!found)
				return (false);
			if (b < 0x20)
				b += 0x20;
			ofs++;
			if (buf[ofs] == (byte)(b & 0x00ff))
				return (true);
			return (false);
		}

		// Rueckmeldung auf Rd-Anfrage pruefen
		internal int CheckRdResponse(ref byte[] buf, int len, int service, int iid, ref int usedLength)
		{
			// Return values: a negative Services code or errInvalidResponse when more bytes are
			// needed, ERR_NONE on a match, or the error nibble from a short error reply. usedLength
			// is set only for the short replies and for the STX error reply.
			if (len < 1)
				return (Services.ResultCode.errInvalidResponse);
			// Short replies start with hex digits instead of STX. A digit followed by EOT reports
			// an error in the request and is accepted only for service -1. An IID digit followed
			// by ACK is a success checked only against the IID.
			if (buf[0] != STX)
			{
				if (len < 2)
					return (Services.ResultCode.errInvalidResponse);
				if (buf[1] == EOT)
				{
					if (service != -1)
						return (Services.ERR_SERVICE_CONFLICT);
					// Fehler im Request-Telegramm
					usedLength = 2;
					return (AtoNib(buf[0]));
				}
				if (buf[1] == ACK)
				{
					if (iid != AtoNib(buf[0]))
						return (Services.ERR_REFERENCE_CONFLICT);
					// Response fuer Wr-Anfrage
					return (Services.ERR_NONE);
				}
				// Three-byte replies are an IID digit, a code digit and EOT, or NAK for services
				// 48 and up. For IID 5, the reply "5","3",EOT returns 3 with usedLength 3. Any
				// other non-STX start counts as a checksum error.
				if (len < 3)
					return (Services.ResultCode.errInvalidResponse);
				if (buf[2] == EOT || (service >= 48 && buf[2] == NAK))
				{
					if (service == -1)
						return (Services.ERR_SERVICE_CONFLICT);
					if (iid != AtoNib(buf[0]))
						return (Services.ERR_REFERENCE_CONFLICT);
					// Fehler/Meldung in Bearbeitung im Response-Telegramm
					usedLength = 3;
					return (AtoNib(buf[1]));
				}
				return (Services.ERR_BCC);
			}
			else
			{
				// A full telegram must pass the BCC check before its header is read.
				if (!CheckBcc(buf, len))
					return (Services.ERR_BCC);
				// A digit instead of a service letter marks the error reply to a service -1
				// request. Its four digits echo the port number that EncodeRdServices negated into
				// the reference, so port 12 gives reference -12, and the echo "000C" decodes to
				// 12, which times -1 matches.
				if (buf[1] < 'G')
				{
					if (service != -1)
						return (Services.ERR_SERVICE_CONFLICT);

					// Fehler im Response-Telegramm
					if (iid != (AtoInt16(buf, 1) * -1))
						return (Services.ERR_REFERENCE_CONFLICT);
					return (Services.ERR_NONE);
				}
				// Otherwise the letter must be 'G' plus the requested service, and the next byte
				// must be the IID digit.
				if (service != buf[1] - 'G')
					return (Services.ERR_SERVICE_CONFLICT);
				if (iid != AtoNib(buf[2]))
					return (Services.ERR_REFERENCE_CONFLICT);
			}
			return (Services.ERR_NONE);
		}


		// Rueckmeldung auf Wr-Anfrage pruefen
		internal int CheckWrResponse(ref byte[] buf, int len, int service, int iid, ref int usedLength)
		{
			// A lone ACK acknowledges a service -1 write, whose reference from EncodeWrServices is
			// -1, and it consumes one byte.
			if (buf[0] == ACK)
			{
				if (service != -1)
					return (Services.ERR_SERVICE_CONFLICT);
				if (len < 1)
					return (Services.ResultCode.errInvalidResponse);
				if (iid > -1)
					return (Services.ERR_REFERENCE_CONFLICT);
				usedLength = 1;
				return (Services.ERR_NONE);
			}
			else
			{
				// Replies are nibble+NAK (generic error, service -1), IID+ACK (success), or
				// IID+code+NAK (error tied to an IID). A reply still too short for these asks for
				// more bytes (errInvalidResponse); anything else counts as a checksum error.
				if (len <= 1)
					return (Services.ResultCode.errInvalidResponse);
				if (buf[1] == NAK)
				{
					if (service != -1)
						return (Services.ERR_SERVICE_CONFLICT);
					if (len < 2)
						return (Services.ResultCode.errInvalidResponse);
					if (iid > -1)
						return (Services.ERR_REFERENCE_CONFLICT);
					// Generischer Fehler
					usedLength = 2;
					return (AtoNib(buf[0]));
				}
				else if (buf[1] == ACK)
				{
					// For IID 5, the reply "5",ACK returns ERR_NONE and consumes 2 bytes.
					if (service == -1)
						return (Services.ERR_SERVICE_CONFLICT);
					if (len < 2)
						return (Services.ResultCode.errInvalidResponse);
					if (iid != AtoNib(buf[0]))
						return (Services.ERR_REFERENCE_CONFLICT);
					// Letzter(?) Antwortteil ohne Fehler
					usedLength = 2;
					return (Services.ERR_NONE);
				}
				else
				{
					if (len < 3)
						return (Services.ResultCode.errInvalidResponse);
					// For IID 5, the reply "5","2",NAK returns code 2 and consumes 3 bytes.
					if (buf[2] == NAK)
					{
						if (service == -1)
							return (Services.ERR_SERVICE_CONFLICT);
						if (len < 3)
							return (Services.ResultCode.errInvalidResponse);
						if (iid != AtoNib(buf[0]))
							return (Services.ERR_REFERENCE_CONFLICT);
						// IID-spezifischer Fehler
						usedLength = 3;
						return (AtoNib(buf[1]));
					}
					else
						return (Services.ERR_BCC);
				}
			}
		}


		// Rueckmeldung auf Rd-Anfrage pruefen
		// Hinweis: Antwort ist abhaengig vom Service. Muss in ein generisches Array
		// konvertiert werden, um es an die Benutzer-Schnittstelle zurueckzugeben.
		internal int[] DecodeRdValues(
			byte[] buf, int len, int service, ref string text, ref int result, ref int usedLength)
		{
			// Fields start at offset 3, after STX, the service letter and the IID; usedLength
			// covers them plus the terminator and BCC. For example, service 0 gives 3+8+2=13. No
			// length check is made, and any exception, such as a short buffer, gives result
			// errInvalidServiceDec.
			int[] values;


			try
			{
				text = "";

				if (service == -1)
				{
					values = new int[1];
					// The service -1 reply echoes the port in digits 1 to 4 and carries the value
					// in digits 5 to 8, so STX, 8 digits, ETX and BCC give 11.
					values[0] = AtoInt16(buf, 5);
					usedLength = 11;
					return (values);
				}
				if (service == 0 ||
						service == 1 ||
						service == 3 ||
						service == 14)
				{
					values = new int[1];
					values[0] = AtoInt32(buf, 3);
					usedLength = 13;
					return (values);
				}
				if (service == 2 ||
						service == 4 ||
						service == 16 ||
						service == 19)
				{
					values = new int[2];
					values[0] = AtoInt32(buf, 3);
					values[1] = AtoInt32(buf, 11);
					usedLength = 21;
					return (values);
				}
				if (service == 5 ||
						service == 7 ||
						service == 17 ||
						service == 20)
				{
					// Four words fill offsets 3 to 18, so 3+16+2 gives 21, the same length as two
					// dwords.
					values = new int[4];
					values[0] = AtoInt16(buf, 3);
					values[1] = AtoInt16(buf, 7);
					values[2] = AtoInt16(buf, 11);
					values[3] = AtoInt16(buf, 15);
					usedLength = 21;
					return (values);
				}
				if (service == 6 ||
						service == 11 ||
						service == 23)
				{
					// A two-digit length at offset 3 is followed by that many characters from
					// offset 5. The string is returned through text and the method returns null;
					// three characters give usedLength 7+3 = 10.
					values = new int[1];
					values[0] = AtoByte(buf, 3);
					text = "";
					int stri = 5;
					for (var i = values[0]; i > 0; i--)
					{
						text += ((char)buf[stri]).ToString();
						stri++;
					}
					usedLength = 7 + values[0];
					return (null);
				}
				if (service == 8)
				{
					// A dword at 3, a byte at 11 and five characters at 13 to 17 end at 18, so
					// usedLength is 20.
					values = new int[2];
					values[0] = AtoInt32(buf, 3);
					values[1] = AtoByte(buf, 11);
					text = "";
					for (var i = 13; i < 18; i++)
						text += ((char)buf[i]).ToString();
					usedLength = 20;
					return (values);
				}
				if (service == 9 ||
						service == 12)
				{
					// The two-digit length sits at 13, after a dword and a byte, so the text
					// starts at 15 and usedLength is 17 plus the length.
					values = new int[2];
					values[0] = AtoInt32(buf, 3);
					values[1] = AtoByte(buf, 11);
					var slen = AtoByte(buf, 13);
					text = "";
					var stri = 15;
					for (var i = slen; i > 0; i--)
					{
						text += ((char)buf[stri]).ToString();
						stri++;
					}
					usedLength = 17 + slen;
					return (values);
				}
				if (service == 10)
				{
					// Three characters at 5 to 7 sit between a byte and a word, and two more bytes
					// follow at 12 and 14, ending at 16, so usedLength is 18.
					values = new int[4];
					values[0] = AtoByte(buf, 3);
					values[1] = AtoInt16(buf, 8);
					values[2] = AtoByte(buf, 12);
					values[3] = AtoByte(buf, 14);
					text = "";
					for (var i = 5; i < 8; i++)
						text += ((char)buf[i]).ToString();
					usedLength = 18;
					return (values);
				}
				if (service == 18)
				{
					// A word, two dwords and two words end at offset 31, which gives 33. Service
					// 21 uses a word and four dwords, which end at 39 and give 41.
					values = new int[5];
					values[0] = AtoInt16(buf, 3);
					values[1] = AtoInt32(buf, 7);
					values[2] = AtoInt32(buf, 15);
					values[3] = AtoInt16(buf, 23);
					values[4] = AtoInt16(buf, 27);
					usedLength = 33;
					return (values);
				}
				if (service == 21)
				{
					values = new int[5];
					values[0] = AtoInt16(buf, 3);
					values[1] = AtoInt32(buf, 7);
					values[2] = AtoInt32(buf, 15);
					values[3] = AtoInt32(buf, 23);
					values[4] = AtoInt32(buf, 31);
					usedLength = 41;
					return (values);
				}
				if (service == 32 ||
					service == 33)
				{
					// Schreibdienste: Antwort nur wichtig, wenn Parameter
					// gerufen wurde. Bei erkanntem Schreibdienst keine Daten
					// abfragen.
					usedLength = 0;
					return (null);
				}
				if (service == 48 ||
						service == 51)
				{
					// For services 48 and up, one status digit follows the values and is returned
					// through result. Here two dwords end at 19, the digit sits at 19, and
					// usedLength is 22.
					values = new int[2];
					values[0] = AtoInt32(buf, 3);
					values[1] = AtoInt32(buf, 11);
					result = AtoNib(buf[19]);
					usedLength = 22;
					return (values);
				}
				if (service == 49 ||
						service == 52)
				{
					values = new int[4];
					values[0] = AtoInt16(buf, 3);
					values[1] = AtoInt16(buf, 7);
					values[2] = AtoInt16(buf, 11);
					values[3] = AtoInt16(buf, 15);
					result = AtoNib(buf[19]);
					usedLength = 22;
					return (values);
				}
				if (service == 50 ||
						service == 53)
				{
					values = new int[4];
					values[0] = AtoInt32(buf, 3);
					values[1] = AtoInt16(buf, 11);
					values[2] = AtoInt16(buf, 15);
					values[3] = AtoInt32(buf, 19);
					result = AtoNib(buf[27]);
					usedLength = 30;
					return (values);
				}
				// An unknown service also returns null with result errInvalidServiceDec.
				result = Services.ResultCode.errInvalidServiceDec;
				return (null);
			}
			catch (Exception)
			{
				result = Services.ResultCode.errInvalidServiceDec;
				return (null);
			}
		}


		// Telegramm fuer Schreibanfrage generieren
		internal Services.ServResult EncodeWrServices(
			int slave, int service, string text, params int[] servPara)
		{
			Services.ServResult stat;

			stat = new Services.ServResult();
			Byte[] buf = new Byte[ENCBUFLEN];
			// Missing servPara entries and a buffer overrun both raise IndexOutOfRangeException
			// and give ERR_MEM. errCode stays 0 only when the telegram was built.
			try
			{
				int Start = 0;

				stat.write = true;
				stat.service = service;
				stat.errCode = 0;

				// Optionales EOT zur Busvorbereitung
				if (slave > -1)
				{
					buf[Start++] = EOT;
					// Typ 1+1 (82 01) --> 8201
					buf[Start++] = IToA((byte)(slave >> 4));
					buf[Start++] = IToA((byte)(slave & 0x0f));
				}

				// STX bei (fast) allen Kommandos
				buf[Start++] = STX;

				// Daten nur bei Kommandos/IID>0
				if (service >= 0)
				{
					// The service letter is 'G' plus the service number, so service 0 is 'G' and
					// service 16 is 'W'.
					buf[Start++] = (byte)(service + 'G');
					stat.reference = GetNextIid();
					buf[Start++] = IToA((byte)stat.reference);
				}
				else
				{
					// IID wird bei Error-Response verwendet. Fuer WR negativer Code fuer 1. Parameter.
					stat.reference = -1;
				}

				// Daten
				if (service == -1)
				{
					EnterWord(ref buf, ref Start, (short)servPara[0]);
					EnterWord(ref buf, ref Start, (short)servPara[1]);
				}
				else if (service == 0)
				{
					// With a slave, a service 0 write is EOT, two address digits, STX, letter,
					// IID, 4+8+2 field digits, ETX and BCC, which makes 22 bytes.
					EnterWord(ref buf, ref Start, (Int16)servPara[0]);
					EnterDWord(ref buf, ref Start, servPara[1]);
					EnterByte(ref buf, ref Start, (byte)servPara[2]);
				}
				else if (service == 1)
				{
					EnterWord(ref buf, ref Start, (Int16)servPara[0]);
					EnterDWord(ref buf, ref Start, servPara[1]);
					EnterByte(ref buf, ref Start, (byte)servPara[2]);
				}
				else if (service == 14)
				{
					EnterWord(ref buf, ref Start, (Int16)servPara[0]);
					EnterDWord(ref buf, ref Start, servPara[1]);
					EnterByte(ref buf, ref Start, (byte)servPara[2]);
				}
				else if (service == 16 ||
					service == 19 ||
					service == 48 ||
					service == 51)
				{
					EnterDWord(ref buf, ref Start, servPara[0]);
					EnterDWord(ref buf, ref Start, servPara[1]);
				}
				else if (service == 17 ||
						service == 20 ||
						service == 49 ||
						service == 52)
				{
					EnterWord(ref buf, ref Start, (Int16)servPara[0]);
					EnterWord(ref buf, ref Start, (Int16)servPara[1]);
					EnterWord(ref buf, ref Start, (Int16)servPara[2]);
					EnterWord(ref buf, ref Start, (Int16)servPara[3]);
				}
				else if (service == 23)
				{
					EnterWord(ref buf, ref Start, (Int16)servPara[0]);
					EnterByte(ref buf, ref Start, (byte)servPara[1]);
					// Text is cut to 48 characters, and any byte outside 32..127 becomes 127. With
					// a slave the longest telegram is 6 header bytes, 8 field digits, 48
					// characters, ETX and BCC, which exactly fills the 64-byte buffer.
					int slen = text.Length;
					if (slen > 48)
						slen = 48;
					EnterByte(ref buf, ref Start, (byte)slen);
					for (int i = 0; i < slen; i++)
					{
						byte tbyte = (byte)text[i];
						if (tbyte < 32 || tbyte > 127)
							tbyte = 127;
						buf[Start++] = tbyte;
					}
				}
				else if (service == 32)
				{
					EnterWord(ref buf, ref Start, (Int16)servPara[0]);
					EnterByte(ref buf, ref Start, (byte)servPara[1]);
				}
				else if (service == 33)
				{
					EnterWord(ref buf, ref Start, (Int16)servPara[0]);
					EnterByte(ref buf, ref Start, (byte)servPara[1]);
				}
				else if (service == 50 ||
						service == 53)
				{
					EnterDWord(ref buf, ref Start, servPara[0]);
					EnterWord(ref buf, ref Start, (Int16)servPara[1]);
					EnterWord(ref buf, ref Start, (Int16)servPara[2]);
					EnterWord(ref buf, ref Start, (Int16)servPara[3]);
					EnterDWord(ref buf, ref Start, servPara[4]);
				}
				else
				{
					stat.errCode = Services.ERR_UNKNOWN_SERV;
					return (stat);
				}

				// Services 48 and up use the STX and ETX framing of writes but are marked as not a
				// write in the result.
				if (service >= 48)
					stat.write = false;

				buf[Start++] = ETX;
				// MakeBcc reads the buffer up to the ETX just stored, and the BCC goes directly
				// after it, so bufLen covers the whole telegram.
				buf[Start++] = MakeBcc(ref buf);
				stat.buf = buf;
				stat.bufLen = Start;
				return (stat);
			}
			catch (IndexOutOfRangeException)
			{
				stat.errCode = Services.ERR_MEM;
				return (stat);
			}
			catch (Exception e)
			{
				stat.errCode = Services.ERR_GENERIC;
				stat.errText = e.ToString();
				return (stat);
			}
		}

		// Telegramm fuer Leseanfrage generieren
		internal Services.ServResult EncodeRdServices(
			int slave, int service, params int[] servPara)
		{
			Services.ServResult stat;

			stat = new Services.ServResult();
			Byte[] buf = new Byte[ENCBUFLEN];
			try
			{
				int Start = 0;

				stat.write = false;
				stat.service = service;
				stat.errCode = 0;

				// Optionales EOT zur Busvorbereitung
				if (slave > -1)
				{
					// Read requests carry no STX, so MakeBcc starts its sum at the service letter
					// instead.
					buf[Start++] = EOT;
					// Typ 1+1 (82 01) --> 8201
					buf[Start++] = IToA((byte)(slave >> 4));
					buf[Start++] = IToA((byte)(slave & 0x0f));
				}

				// Daten nur bei Kommandos/IID>0
				if (service >= 0)
				{
					buf[Start++] = (byte)(service + 'G');
					stat.reference = GetNextIid();
					buf[Start++] = IToA((byte)stat.reference);
				}
				else
				{
					// IID wird bei Error-Response verwendet. Fuer RD portnumber*-1 verwenden.
					stat.reference = servPara[0] * -1;
				}

				// Daten
				if (service == -1)
				{
					// Service -1 sends only the port number as one word, with no letter or IID,
					// and ends with ENQ and no BCC. Its reference is the negated port number,
					// which CheckRdResponse compares with the echo in an error reply.
					EnterWord(ref buf, ref Start, (short)servPara[0]);
				}
				else if (service == 0 ||
						service == 32)
				{
					EnterWord(ref buf, ref Start, (Int16)servPara[0]);
					EnterByte(ref buf, ref Start, (byte)servPara[1]);
				}
				else if (service == 1 ||
						service == 33)
				{
					EnterWord(ref buf, ref Start, (Int16)servPara[0]);
					EnterByte(ref buf, ref Start, (byte)servPara[1]);
				}
				else if ((service > 1 && service < 6) ||
						service == 7 ||
						service == 10)
				{
					EnterWord(ref buf, ref Start, (Int16)servPara[0]);
				}
				else if (service == 6 ||
						service == 11)
				{
					EnterWord(ref buf, ref Start, (Int16)servPara[0]);
					// Only the low nibble of this parameter is sent, as a single digit.
					buf[Start++] = IToA((byte)servPara[1]);
				}
				else if (service == 8)
				{
					EnterWord(ref buf, ref Start, (Int16)servPara[0]);
					EnterWord(ref buf, ref Start, (Int16)servPara[1]);
					buf[Start++] = IToA((byte)servPara[2]);
				}
				else if (service == 9)
				{
					EnterWord(ref buf, ref Start, (Int16)servPara[0]);
					EnterByte(ref buf, ref Start, (byte)servPara[1]);
					EnterByte(ref buf, ref Start, (byte)servPara[2]);
					buf[Start++] = IToA((byte)servPara[3]);
				}
				else if (service == 12)
				{
					EnterWord(ref buf, ref Start, (Int16)servPara[0]);
					EnterByte(ref buf, ref Start, (byte)servPara[1]);
					buf[Start++] = IToA((byte)servPara[2]);
				}
				else if (service == 14 ||
						service == 23)
				{
					EnterWord(ref buf, ref Start, (Int16)servPara[0]);
					EnterByte(ref buf, ref Start, (byte)servPara[1]);
				}
				else if (service == 21)
				{
					buf[Start++] = IToA((byte)servPara[0]);
					EnterWord(ref buf, ref Start, (Int16)servPara[1]);
				}
				else if (service < 16 || service > 20)
				{
					stat.errCode = Services.ERR_UNKNOWN_SERV;
					return (stat);
				}

				buf[Start++] = ENQ;    // Polling-Mode nur vollstaendig

				// Only requests with a service letter get a BCC. With a slave, a service 2 read is
				// EOT, two digits, letter, IID, four digits, ENQ and BCC, which makes 11 bytes.
				if (service >= 0)
				{
					buf[Start++] = MakeBcc(ref buf);
				}
				stat.buf = buf;
				stat.bufLen = Start;
				return (stat);
			}
			catch (IndexOutOfRangeException)
			{
				stat.errCode = Services.ERR_MEM;
				return (stat);
			}
			catch (Exception e)
			{
				stat.errCode = Services.ERR_GENERIC;
				stat.errText = e.ToString();
				return (stat);
			}
		}

	}
}
