/*
 * Runs xUnit checks on Module1 by calling its static members directly with known inputs and
 * comparing against the framework's own hashing and canonicalization or fixed strings. Some tests
 * read shared static state that Module1 sets, namely GlobalErrorText and GlobalXmlData. The JNI
 * test goes through the Jvm stub's function table instead of a real Java VM.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Xunit;

public unsafe class Module1Tests
{
	[Fact]
	public void ErrorCodes()
	{
		Assert.True(Module1.IsCardAccessError(184549479u));
		Assert.False(Module1.IsCardAccessError(184549480u));
		Assert.Equal(184549457, Module1.PINManagerErrorMapping(184550152));
		Assert.Equal(184550150, Module1.PINManagerErrorMapping(184550150));
	}

	[Fact]
	public void HashingByName()
	{
		byte[] data = Encoding.UTF8.GetBytes("abc");
		Assert.Equal(SHA384.HashData(data), Module1.HashDataManaged(data, "SHA384"));
		Assert.Throws<ArgumentException>(() => Module1.HashDataManaged(data, "MD5"));
		Assert.Throws<ArgumentException>(() => Module1.HashDataManaged(data, "sha1"));
	}

	[Fact]
	public void CanonicalizationAndItsHash()
	{
		string xml = "<a  b=\"1\" a=\"2\"><c/></a>";
		byte[] expected = Encoding.UTF8.GetBytes("<a a=\"2\" b=\"1\"><c></c></a>");
		Assert.Equal(expected, Module1.CanonicalizeData(xml, new XmlDsigC14NTransform(), Encoding.UTF8));
		Assert.Equal(SHA256.HashData(expected), Module1.CanonicalizeAndHashData(xml, new XmlDsigC14NTransform(), "SHA256", Encoding.UTF8));
	}

	private static X509Certificate2 SelfSigned(string name)
	{
		using RSA key = RSA.Create(2048);
		CertificateRequest request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		return request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
	}

	[Fact]
	public void CertificateSearch()
	{
		// Two certificates share the name alpha so that the count and the narrowing by serial
		// number can both be checked.
		X509Certificate2Collection certificates = new X509Certificate2Collection(new[] { SelfSigned("alpha"), SelfSigned("beta"), SelfSigned("alpha") });
		int matches = -1;
		// The expected 2 is also the index of the second alpha in the collection.
		Assert.Equal(2, Module1.FindCertificateInCollection(certificates, "alpha", &matches));
		Assert.Equal(2, matches);
		// Adding the first certificate's serial number narrows the result to one match, at index
		// 0.
		Assert.Equal(0, Module1.FindCertificateInCollection(certificates, "alpha;alpha;" + certificates[0].SerialNumber, &matches));
		Assert.Equal(1, matches);
		// A middle field that differs from the first certificate's name gives -1, and so does an
		// empty filter.
		Assert.Equal(-1, Module1.FindCertificateInCollection(certificates, "alpha;beta;" + certificates[0].SerialNumber, &matches));
		Assert.Equal(-1, Module1.FindCertificateInCollection(certificates, "", &matches));
	}

	[Fact]
	public void Base64BothWays()
	{
		// Eight Base64 characters hold six bytes, so the five-character input is encoded with Ž
		// taking two bytes.
		Assert.Equal("xb1pdmpv", Module1.ToBase64String("Živjo"));
		Assert.Equal("Živjo", Module1.FromBase64String("xb1pdmpv"));
	}

	[Fact]
	public void ByteToNETByte()
	{
		byte[] data = { 1, 2, 3 };
		byte[] copy = null;
		// The array is pinned so the pointer stays valid for the whole copy.
		fixed (byte* p = data)
		{
			Module1.byteToNETByte(p, ref copy, 3);
		}
		Assert.Equal(data, copy);
	}

	[Fact]
	public void Timestamps()
	{
		Assert.Matches("^\"\\d{4}-\\d\\d-\\d\\dT\\d\\d:\\d\\d:\\d\\d\"$", Module1.getCurrentDateAndTime());
		long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		// Timestamps are Unix milliseconds as text: a minute in the past counts as expired, a
		// minute ahead does not, and text that is not a number is also expected to count as
		// expired.
		Assert.True(Module1.IsTimestampExpired(Convert.ToString(now - 60000)));
		Assert.False(Module1.IsTimestampExpired(Convert.ToString(now + 60000)));
		Assert.True(Module1.IsTimestampExpired("soon"));
	}

	[Fact]
	public void OSVersion()
	{
		Assert.True(Module1.IsCorrectOSVersion());
	}

	[Fact]
	public void SemicolonLists()
	{
		// " b " is expected to match the existing "B" after trimming and ignoring case, so the
		// list stays unchanged.
		Assert.Equal("a;B", Module1.addItemToList("a;B", " b "));
		Assert.Equal("c", Module1.addItemToList("", "c"));
		Assert.Equal("a;c", Module1.addItemToList("a", "c"));
		// With the flag true, a list item found inside the text counts as present. With it false,
		// the whole text must equal an item.
		Assert.True(Module1.isItemInList("foo;bar", "xbarx", true));
		Assert.False(Module1.isItemInList("foo;bar", "xbarx", false));
		Assert.Equal("a;c", Module1.removeItemFromList("a;b;c", "b"));
		Assert.Equal("a;c", Module1.removeItemFromList("a;c", "z"));
	}

	[Fact]
	public void IHIS2Config()
	{
		string folder = Directory.CreateTempSubdirectory().FullName;
		XmlDocument config = null;
		// The fresh temporary folder has no IHIS2config.xml, so this checks the missing-file code
		// and error text.
		Assert.Equal(184549379u, Module1.loadIHIS2Config(folder, ref config));
		Assert.StartsWith("loadIHIS2Config: Exception: ", Module1.GlobalErrorText);
		File.WriteAllText(Path.Combine(folder, "IHIS2config.xml"), "<config>");
		// The unclosed element makes loading fail with a different code and leaves config null.
		Assert.Equal(184549401u, Module1.loadIHIS2Config(folder, ref config));
		Assert.Null(config);
		File.WriteAllText(Path.Combine(folder, "IHIS2config.xml"), "<config/>");
		Assert.Equal(0u, Module1.loadIHIS2Config(folder, ref config));
		Assert.Equal("config", config.DocumentElement.Name);
	}

	[Fact]
	public void XmlFromStringFetchesNoDtd()
	{
		// The DOCTYPE names a file that does not exist, so the read can only succeed if no DTD is
		// fetched.
		XmlTextReader reader = Module1.getXmlFromString("<!DOCTYPE a SYSTEM \"missing.dtd\"><a>1</a>");
		reader.MoveToContent();
		Assert.Equal("1", reader.ReadElementContentAsString());
	}

	[Fact]
	public void RemoveXmlTemplateIdentifier()
	{
		Assert.Equal("a\nb", Module1.removeXmlTemplateIdentifier("a\nX1\nb", "X1"));
		Assert.Equal("b", Module1.removeXmlTemplateIdentifier("X1\nb", "X1"));
		Assert.Equal("a\nb", Module1.removeXmlTemplateIdentifier("a\nb", "X1"));
		// When the identifier is the last line, the newline before it is expected to remain.
		Assert.Equal("a\n", Module1.removeXmlTemplateIdentifier("a\nX1", "X1"));
	}

	[Fact]
	public void TransformAPIintoISIScheme()
	{
		XmlDocument template = new XmlDocument();
		template.LoadXml("<Isi><VhodniPodatki><SistemskiPodatki/><TehnicniPodatki/></VhodniPodatki></Isi>");
		fixed (char* api = "<Api><VhodniPodatki><VsebinskiPodatki><x>1</x></VsebinskiPodatki></VhodniPodatki></Api>")
		{
			// The expected output has the API's VsebinskiPodatki under VhodniPodatki, and the
			// template's SistemskiPodatki and TehnicniPodatki are gone.
			Assert.Equal("<Isi><VhodniPodatki><VsebinskiPodatki><x>1</x></VsebinskiPodatki></VhodniPodatki></Isi>", Module1.TransformAPIintoISIScheme(api, template));
		}
	}

	[Fact]
	public void WindowMessages()
	{
		Assert.Equal(0, Module1.SendMessage(null, 16u, 0, 0));
	}

	[Fact]
	public void JniSetData()
	{
		// The stub's GetStringChars puts a stray character after the text, so the later check for
		// exactly "<a/>" shows only the reported length is copied.
		Assert.Equal(10, Module1.Java_si_velvilio_ihis2_IHIS2Jni_jniSetData(Jvm.Env, null, 0, Jvm.NewString("<a/>")));
		Assert.Equal("<a/>", Module1.toString(Module1.GlobalXmlData));
		// A null jstring is expected to return 0 and clear the shared copy.
		Assert.Equal(0, Module1.Java_si_velvilio_ihis2_IHIS2Jni_jniSetData(Jvm.Env, null, 0, null));
		Assert.True(Module1.GlobalXmlData == null);
	}
}
