// The native structs of windows.h and jni.h that Module1 takes by pointer.
internal struct HWND__
{
}

internal unsafe struct JNIEnv_
{
	// The JNI function table.
	public void** functions;
}

internal struct _jobject
{
}

internal struct _jstring
{
}
