/*
 * Makes Form1 reachable as LegacyMainForm in the Legacy namespace, adding no members.
 */
namespace KayakAudioguide.Legacy;

public class LegacyMainForm : Form1
{
}
