/* Stand-in for the native auth.dll that the Yahoo plugin calls (MakeCosTam, in
 * YahooProtocolHandler.Connect), written for this project. From the server's challenge
 * (argv[0]) and the password (argv[1]) it makes the two answers of the AuthResp packet:
 * out2 (field 96) is a hash of the password, out1 (field 6) a hash of the challenge and out2.
 * The hash is 64-bit FNV-1a, written as 16 hex digits. The stand-in Yahoo server
 * (stubs/servers/YahooServer.cs) checks both the same way, so a wrong password fails. */
#include <stdio.h>
#include <stdint.h>

static void hash(const char *const *parts, char *out)
{
	uint64_t h = 14695981039346656037ULL;
	for (; *parts; parts++)
		for (const unsigned char *p = (const unsigned char *)*parts; *p; p++)
			h = (h ^ *p) * 1099511628211ULL;
	sprintf(out, "%016llx", (unsigned long long)h);
}

void MakeCosTam(int argc, char **argv, char *out1, char *out2)
{
	const char *pass[] = { "96:", argc > 1 ? argv[1] : "", 0 };
	hash(pass, out2);
	const char *answer[] = { "6:", argc > 0 ? argv[0] : "", ":", out2, 0 };
	hash(answer, out1);
}
