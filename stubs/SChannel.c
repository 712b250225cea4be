/* Stand-in for SChannel.dll's SslEmptyCache: there is no TLS session cache to empty, so it reports TRUE. */
int SslEmptyCache(char *pszTargetName, int dwFlags)
{
	return 1;
}
