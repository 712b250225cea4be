/*
 * Static helpers for a native and Java bridge that signs and processes XML: hashing and XML
 * canonicalization, certificate lookup, semicolon-separated string lists, error-code mapping,
 * config loading and XML reshaping. One native UTF-16 buffer, GlobalXmlData, is shared between
 * calls: the JNI entry point copies a Java string into a pinned managed string and passes it to
 * SetGlobalData, which frees the previous buffer before allocating and filling a new one. Error
 * text is kept in GlobalErrorText through setErrorCode, alongside the numeric codes the methods
 * return.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

internal partial class Module1
{
	[DllImport("SChannel.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "SslEmptyCache")]
	public static extern unsafe bool SslEmptyCache(sbyte *pszTargetName, int dwFlags);

	[SuppressUnmanagedCodeSecurity]
	internal unsafe static void *NewArray(ulong size)
	{
		// The checked conversion throws OverflowException when size does not fit a native unsigned
		// integer, instead of silently truncating the request.
		return NativeMemory.Alloc(checked((nuint)size));
	}

	[SuppressUnmanagedCodeSecurity]
	internal unsafe static void DeleteArray(void *array)
	{
		NativeMemory.Free(array);
	}

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "wcscpy_s", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe extern static int wcscpy_s(char *dest, ulong destSize, char *src);

	[SuppressUnmanagedCodeSecurity]
	internal unsafe static ulong getLPTSTRSize(char *text)
	{
		// Each UTF-16 character is two bytes, so "abc" gives 4 characters with the terminator, and
		// 8 bytes.
		return getLPTSTRLength(text) * 2;
	}

	[SuppressUnmanagedCodeSecurity]
	internal unsafe static ulong getLPTSTRLength(char *text)
	{
		// Characters up to the terminator, counting the terminator.
		return (ulong)MemoryMarshal.CreateReadOnlySpanFromNullTerminated(text).Length + 1;
	}

	[DllImport("user32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SendMessageW", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe extern static long SendMessageW(HWND__ *hWnd, uint Msg, ulong wParam, long lParam);

	/// <summary>
	/// Native buffer that only SetGlobalData allocates and frees; it stays null until the first
	/// call and after a null input.
	/// </summary>
	internal unsafe static char* GlobalXmlData;

	// The context, operation and message of the last error.
	internal static string GlobalErrorText;

	internal static void setErrorCode(string message, string opString, string ctxName)
	{
		// For example, loadIHIS2Config stores text of the form "loadIHIS2Config: Exception: "
		// followed by the exception message.
		GlobalErrorText = ctxName + ": " + opString + ": " + message;
	}

	internal unsafe static string toString(char* text)
	{
		return new string(text);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsCardAccessError(uint rv)
	{
		// The six listed codes return true and any other code returns false.
		switch (rv)
		{
		case 184549479u:
		case 184549481u:
		case 184549484u:
		case 184549482u:
		case 184549477u:
		case 184549478u:
			break;
		default:
			return false;
		}
		return true;
	}

	internal static HashAlgorithm GetHashAlgorithmFromName(string hashAlgorithm)
	{
		// Names are matched exactly and case-sensitively, so "sha256" throws ArgumentException.
		switch (hashAlgorithm)
		{
		case "SHA1":
			return new SHA1Managed();
		case "SHA256":
			return new SHA256Managed();
		case "SHA384":
			return new SHA384Managed();
		case "SHA512":
			return new SHA512Managed();
		default:
			throw new ArgumentException("Unsupported hash algorithm: " + hashAlgorithm);
		}
	}

	internal static byte[] CanonicalizeXML(string xmlToProcess, Transform canonicalizationMethod, Encoding encoding)
	{
		// The string is first encoded with the given encoding, so the bytes the transform reads
		// depend on that encoding as well as on the text.
		canonicalizationMethod.LoadInput(new MemoryStream(encoding.GetBytes(xmlToProcess)));
		Stream output = (Stream)canonicalizationMethod.GetOutput(typeof(Stream));
		MemoryStream memoryStream = new MemoryStream();
		// The transform's output is copied into a separate buffer so the caller gets a plain byte
		// array.
		output.CopyTo(memoryStream);
		return memoryStream.ToArray();
	}

	internal static byte[] CanonicalizeData(string xmlToProcess, Transform canonicalizationMethod, Encoding encoding)
	{
		return CanonicalizeXML(xmlToProcess, canonicalizationMethod, encoding);
	}

	internal static byte[] CanonicalizeAndHashData(string xmlToProcess, Transform canonicalizationMethod, string hashAlgorithmName, Encoding encoding)
	{
		// The canonical bytes, not the raw string, are hashed, so two texts that canonicalize the
		// same way give the same digest.
		MemoryStream memoryStream = new MemoryStream(CanonicalizeXML(xmlToProcess, canonicalizationMethod, encoding));
		HashAlgorithm hashAlgorithmFromName = GetHashAlgorithmFromName(hashAlgorithmName);
		return hashAlgorithmFromName.ComputeHash(memoryStream);
	}

	internal static byte[] HashDataManaged(byte[] inputToHash, string hashAlgorithmName)
	{
		MemoryStream inputStream = new MemoryStream(inputToHash);
		HashAlgorithm hashAlgorithmFromName = GetHashAlgorithmFromName(hashAlgorithmName);
		return hashAlgorithmFromName.ComputeHash(inputStream);
	}

	/// <summary>
	/// Returns the index of the last matching certificate and writes the match count through
	/// numberOfMatches; on a null collection or empty name it returns -1 without writing the count.
	/// </summary>
	internal unsafe static int FindCertificateInCollection(X509Certificate2Collection collectionToSearch, string certificateSearchName, int* numberOfMatches)
	{
		if (collectionToSearch == null)
		{
			return -1;
		}
		if (string.IsNullOrEmpty(certificateSearchName))
		{
			return -1;
		}
		string issuerName = null;
		string serialNumber = null;
		string[] parts = certificateSearchName.Split(new string[1] { ";" }, StringSplitOptions.None);
		// Only a search string with exactly three ';'-separated parts (subject;issuer;serial) also
		// filters on issuer and serial; any other form is matched whole against the subject name.
		if (parts.Length == 3)
		{
			certificateSearchName = parts[0];
			issuerName = parts[1];
			serialNumber = parts[2];
		}
		int index = -1;
		*numberOfMatches = 0;
		for (int i = 0; i < collectionToSearch.Count; i++)
		{
			X509Certificate2 x509Certificate = collectionToSearch[i];
			if (x509Certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false) == certificateSearchName && (issuerName == null || x509Certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: true) == issuerName) && (serialNumber == null || x509Certificate.SerialNumber == serialNumber))
			{
				*numberOfMatches = *numberOfMatches + 1;
				index = i;
			}
		}
		return index;
	}

	internal static string ToBase64String(string input)
	{
		return Convert.ToBase64String(Encoding.UTF8.GetBytes(input));
	}

	internal static string FromBase64String(string input)
	{
		// Throws FormatException when the input is not valid Base64.
		byte[] bytes = Convert.FromBase64String(input);
		return Encoding.UTF8.GetString(bytes);
	}

	internal unsafe static void byteToNETByte(byte* data, ref byte[] dataOut, int len)
	{
		IntPtr source = new IntPtr(data);
		// The new array is assigned to dataOut before copying; a len of 0 gives an empty array.
		byte[] array = new byte[len];
		dataOut = array;
		Marshal.Copy(source, array, 0, len);
	}

	internal static string getCurrentDateAndTime()
	{
		// Builds local time as yyyy-MM-ddTHH:mm:ss with each part but the year padded to two
		// digits, wrapped in double quotes.
		string dateAndTime = "\"";
		dateAndTime = dateAndTime + Convert.ToString(DateTime.Now.Year) + "-";
		dateAndTime = dateAndTime + Convert.ToString(DateTime.Now.Month).PadLeft(2, '0') + "-";
		dateAndTime = dateAndTime + Convert.ToString(DateTime.Now.Day).PadLeft(2, '0') + "T";
		dateAndTime = dateAndTime + Convert.ToString(DateTime.Now.Hour).PadLeft(2, '0') + ":";
		dateAndTime = dateAndTime + Convert.ToString(DateTime.Now.Minute).PadLeft(2, '0') + ":";
		return dateAndTime + Convert.ToString(DateTime.Now.Second).PadLeft(2, '0') + "\"";
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsTimestampExpired(string unixTimestampMs)
	{
		long milliseconds;
		// Text that does not parse as a whole number counts as expired.
		if (!long.TryParse(unixTimestampMs, out milliseconds))
		{
			return true;
		}
		DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		// The value is milliseconds since the Unix epoch in UTC; "0" gives the epoch itself, which
		// is always in the past.
		DateTime timestamp = unixEpoch.AddMilliseconds(milliseconds);
		return DateTime.UtcNow > timestamp;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool isItemInList(string stringList, string item, [MarshalAs(UnmanagedType.U1)] bool containsToMatch)
	{
		// Both inputs are lowercased and trimmed, but the entries after splitting are not trimmed
		// individually.
		item = item.ToLower().Trim();
		stringList = stringList.ToLower().Trim();
		checked
		{
			if (stringList != "")
			{
				string[] items = stringList.Split(';');
				int i = 0;
				while (true)
				{
					if (i < items.Length)
					{
						// In contains mode, true when the item contains any entry; for example,
						// item "abcdef" matches list "xy;cd".
						if (containsToMatch)
						{
							if (item.Contains(items[i]))
							{
								return true;
							}
						}
						else if (item.Equals(items[i]))
						{
							break;
						}
						i++;
						continue;
					}
					return false;
				}
				return true;
			}
			return false;
		}
	}

	internal static string addItemToList(string stringList, string item)
	{
		item = item.Trim();
		// The membership test ignores case, so an item that differs from an entry only in case is
		// not appended.
		if (isItemInList(stringList, item, false))
		{
			return stringList;
		}
		// For example, "a" plus "b" gives "a;b", and an empty list plus "b" gives "b".
		string separator = ((stringList.Length > 0) ? ";" : "");
		return stringList + separator + item;
	}

	internal static string removeItemFromList(string stringList, string item)
	{
		item = item.Trim();
		if (!isItemInList(stringList, item, false))
		{
			return stringList;
		}
		// For example, removing "b" from "a;b;c" leaves "a;;c", which the next two steps turn into
		// "a;c".
		stringList = stringList.Replace(item, "");
		stringList = stringList.Replace(";;", ";");
		return stringList.Trim(';');
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsCorrectOSVersion()
	{
		int correct;
		// True for version 5 with minor at least 1, and for any major version of 6 or above.
		if (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1)
		{
			correct = 1;
		}
		else
		{
			correct = ((Environment.OSVersion.Version.Major >= 6) ? 1 : 0);
		}
		return correct != 0;
	}

	internal static uint checkGlobalIHISHandle(int handle)
	{
		return 0u;
	}

	/// <summary>
	/// configDoc is assigned only on success; IOException and XmlException map to two distinct
	/// codes, and other exceptions propagate.
	/// </summary>
	internal static uint loadIHIS2Config(string path, ref XmlDocument configDoc)
	{
		XmlDocument xmlDocument = new XmlDocument();
		try
		{
			xmlDocument.Load(Path.Combine(path, "IHIS2config.xml"));
		}
		catch (IOException ex)
		{
			setErrorCode(ex.Message, "Exception", "loadIHIS2Config");
			return 184549379u;
		}
		catch (XmlException ex2)
		{
			setErrorCode(ex2.Message, "Exception", "loadIHIS2Config");
			return 184549401u;
		}
		configDoc = xmlDocument;
		return 0u;
	}

	/// <summary>
	/// Frees the previous buffer first, then copies the null-terminated text into a new one and
	/// writes its size in bytes, terminator included; "abc" gives 8.
	/// </summary>
	internal unsafe static void SetGlobalData(char* xml, int* size)
	{
		if (GlobalXmlData != null)
		{
			DeleteArray(GlobalXmlData);
		}
		if (xml == null)
		{
			GlobalXmlData = null;
			*size = 0;
		}
		else
		{
			ulong length = getLPTSTRLength(xml);
			// Lengths too large to double are given ulong.MaxValue, which NewArray's checked
			// conversion then rejects.
			ulong byteCount = ((length <= long.MaxValue) ? checked(length * 2) : ulong.MaxValue);
			GlobalXmlData = (char*)NewArray(byteCount);
			// wcscpy_s takes the destination size in characters, which matches the character count
			// allocated above.
			wcscpy_s(GlobalXmlData, getLPTSTRLength(xml), xml);
			*size = (int)getLPTSTRSize(GlobalXmlData);
		}
	}

	/// <summary>
	/// Takes the XML string that Java passes in into the shared data and returns its size in
	/// bytes. A null string clears the shared data.
	/// </summary>
	internal unsafe static int Java_si_velvilio_ihis2_IHIS2Jni_jniSetData(JNIEnv_* _env, _jobject* _self, int _handle, _jstring* _xmlData)
	{
		uint rv = checkGlobalIHISHandle(_handle);
		if (rv != 0)
		{
			return (int)rv;
		}
		int size = 0;
		if (_xmlData == null)
		{
			SetGlobalData(null, &size);
			return size;
		}
		// GetStringLength, GetStringChars and ReleaseStringChars of the JNI function table.
		int length = ((delegate* unmanaged<JNIEnv_*, _jstring*, int>)_env->functions[164])(_env, _xmlData);
		// The returned characters are owned by the JVM and must be released through the third call
		// once copied.
		char* chars = ((delegate* unmanaged<JNIEnv_*, _jstring*, byte*, char*>)_env->functions[165])(_env, _xmlData, null);
		// The characters of a Java string are not null-terminated.
		string xml = new string(chars, 0, length);
		((delegate* unmanaged<JNIEnv_*, _jstring*, char*, void>)_env->functions[166])(_env, _xmlData, chars);
		// Pinning a managed string yields a null-terminated pointer, which SetGlobalData needs for
		// measuring and copying.
		fixed (char* xmlData = xml)
		{
			SetGlobalData(xmlData, &size);
		}
		return size;
	}

	internal unsafe static long SendMessage(HWND__* hWnd, uint Msg, ulong wParam, long lParam)
	{
		return SendMessageW(hWnd, Msg, wParam, lParam);
	}

	internal static int PINManagerErrorMapping(int rv)
	{
		switch (rv)
		{
		case 184550144:
		case 184550145:
		case 184550146:
		case 184550147:
		case 184550148:
		case 184550149:
		case 184550151:
		case 184550152:
			return 184549457;
		default:
			return rv;
		}
	}

	internal static XmlTextReader getXmlFromString(string xml)
	{
		XmlTextReader reader = new XmlTextReader(new StringReader(xml));
		// With no resolver, external resources referenced by the XML are not fetched while
		// reading.
		reader.XmlResolver = null;
		return reader;
	}

	internal static string removeXmlTemplateIdentifier(string xml, string identifier)
	{
		// An empty identifier leaves the text unchanged.
		if (identifier.Length <= 0)
		{
			return xml;
		}
		int index = xml.IndexOf(identifier);
		if (index < 0)
		{
			return xml;
		}
		// Finds the whole line holding the identifier; for "a\nXID b\nc" with "XID", the line
		// start is 2 and the line length is 5, so "XID b\n" is removed, giving "a\nc".
		int previousNewline = xml.Substring(0, index).LastIndexOf("\n");
		checked
		{
			int lineStart = previousNewline + 1;
			int lineLength = xml.Substring(lineStart, xml.Length - previousNewline - 1).IndexOf("\n");
			// If there is no newline after the line start, the rest of the text is removed.
			if (lineLength <= 0)
			{
				lineLength = xml.Length - lineStart - 1;
			}
			// Replace removes every occurrence of that line text, not only the one found.
			return xml.Replace(xml.Substring(lineStart, lineLength + 1), "");
		}
	}

	internal unsafe static string TransformAPIintoISIScheme(char* xmlData, XmlDocument returnXMLdoc)
	{
		XmlDocument apiDocument = new XmlDocument();
		apiDocument.PreserveWhitespace = true;
		// Whitespace is preserved so the parsed input keeps its original layout.
		apiDocument.LoadXml(toString(xmlData));
		XmlElement vhodniPodatki = (XmlElement)returnXMLdoc.SelectSingleNode("//*[name()='VhodniPodatki']");
		XmlElement apiVhodniPodatki = (XmlElement)apiDocument.SelectSingleNode("//*[name()='VhodniPodatki']");
		XmlElement vsebinskiPodatki;
		if (apiVhodniPodatki != null)
		{
			// A path starting with "//" is evaluated from the document root, so this takes the
			// first such element anywhere in apiDocument.
			vsebinskiPodatki = (XmlElement)apiVhodniPodatki.SelectSingleNode("//*[name()='VsebinskiPodatki']");
		}
		else
		{
			vsebinskiPodatki = null;
		}
		XmlElement sistemskiPodatki;
		if (vhodniPodatki != null)
		{
			if (vsebinskiPodatki != null)
			{
				// The element is imported because a node from one XmlDocument cannot be appended
				// to another directly.
				vhodniPodatki.AppendChild(returnXMLdoc.ImportNode(vsebinskiPodatki, deep: true));
			}
			sistemskiPodatki = (XmlElement)vhodniPodatki.SelectSingleNode("//*[name()='SistemskiPodatki']");
		}
		else
		{
			sistemskiPodatki = null;
		}
		XmlElement tehnicniPodatki;
		if (vhodniPodatki != null)
		{
			tehnicniPodatki = (XmlElement)vhodniPodatki.SelectSingleNode("//*[name()='TehnicniPodatki']");
		}
		else
		{
			tehnicniPodatki = null;
		}
		if (sistemskiPodatki != null)
		{
			vhodniPodatki.RemoveChild(sistemskiPodatki);
		}
		if (tehnicniPodatki != null)
		{
			vhodniPodatki.RemoveChild(tehnicniPodatki);
		}
		if (vhodniPodatki != null)
		{
			// A second lookup removes a further SistemskiPodatki element if another one is found
			// after the first removal.
			sistemskiPodatki = (XmlElement)vhodniPodatki.SelectSingleNode("//*[name()='SistemskiPodatki']");
		}
		else
		{
			sistemskiPodatki = null;
		}
		if (sistemskiPodatki != null)
		{
			vhodniPodatki.RemoveChild(sistemskiPodatki);
		}
		// The rename acts on the serialized text, so every occurrence of the name, in tags or
		// content, is replaced.
		return returnXMLdoc.InnerXml.Replace("TehnicniPodatki", "VsebinskiPodatki");
	}
}
