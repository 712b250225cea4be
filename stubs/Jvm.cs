// Stand-in for the Java VM: a JNIEnv_ whose function table holds only GetStringLength,
// GetStringChars and ReleaseStringChars, over jstring handles made from .NET strings.
using System;
using System.Runtime.InteropServices;

internal unsafe static class Jvm
{
	internal static readonly JNIEnv_* Env = CreateEnv();

	private static JNIEnv_* CreateEnv()
	{
		void** functions = (void**)NativeMemory.AllocZeroed(167, (nuint)sizeof(void*));
		functions[164] = (delegate* unmanaged<JNIEnv_*, _jstring*, int>)&GetStringLength;
		functions[165] = (delegate* unmanaged<JNIEnv_*, _jstring*, byte*, char*>)&GetStringChars;
		functions[166] = (delegate* unmanaged<JNIEnv_*, _jstring*, char*, void>)&ReleaseStringChars;
		JNIEnv_* env = (JNIEnv_*)NativeMemory.Alloc((nuint)sizeof(JNIEnv_));
		env->functions = functions;
		return env;
	}

	internal static _jstring* NewString(string text)
	{
		return (_jstring*)GCHandle.ToIntPtr(GCHandle.Alloc(text));
	}

	private static string ToText(_jstring* str)
	{
		return (string)GCHandle.FromIntPtr((IntPtr)str).Target;
	}

	[UnmanagedCallersOnly]
	private static int GetStringLength(JNIEnv_* env, _jstring* str)
	{
		return ToText(str).Length;
	}

	// Like a Java VM, hands out a copy with no terminator: a stray character follows the text.
	[UnmanagedCallersOnly]
	private static char* GetStringChars(JNIEnv_* env, _jstring* str, byte* isCopy)
	{
		string text = ToText(str);
		char* chars = (char*)NativeMemory.Alloc((nuint)text.Length + 1, sizeof(char));
		text.AsSpan().CopyTo(new Span<char>(chars, text.Length));
		chars[text.Length] = 'X';
		if (isCopy != null)
		{
			*isCopy = 1;
		}
		return chars;
	}

	[UnmanagedCallersOnly]
	private static void ReleaseStringChars(JNIEnv_* env, _jstring* str, char* chars)
	{
		NativeMemory.Free(chars);
	}
}
