using System;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Text;

// Does the Java side's part: hands the XML file named on the command line to jniSetData.
internal static class Program
{
	internal unsafe static int Main(string[] args)
	{
		if (args.Length != 1)
		{
			Console.Error.WriteLine("usage: dotnet run --project example -- FILE");
			return 1;
		}
		string xml = File.ReadAllText(args[0]);
		int size = Module1.Java_si_velvilio_ihis2_IHIS2Jni_jniSetData(Jvm.Env, null, 0, Jvm.NewString(xml));
		Console.WriteLine("size in bytes: " + size);
		Console.WriteLine("shared copy: " + Module1.toString(Module1.GlobalXmlData));
		byte[] hash = Module1.CanonicalizeAndHashData(xml, new XmlDsigC14NTransform(), "SHA256", Encoding.UTF8);
		Console.WriteLine("SHA256 of the C14N form: " + Convert.ToBase64String(hash));
		return 0;
	}
}
