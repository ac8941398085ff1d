/* Stand-in for Winmm.dll's PlaySound (Classes/Sounds.cs), written for this project: there is
 * no sound device to play on here, so the sound is taken and nothing is heard. */
int PlaySound(const void *data, void *module, unsigned int flags)
{
	return data != 0;
}
