/*
 * Stand-in for the game itself, which is not part of this project: it prints the session token
 * that the launcher hands over in BM_GAME_SESSION and exits.
 */
using System;

static class Game {
	static void Main() {
		Console.WriteLine("BM_GAME_SESSION=" + Environment.GetEnvironmentVariable("BM_GAME_SESSION"));
	}
}
