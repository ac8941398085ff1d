/*
 * Sends each game's start, incoming message and end to a handler picked by the game's enum value.
 * One shared instance builds the lookup table once, pairing each of Ships, Checkers and Go with a
 * generic handler typed by its form and its params class. Each entry point does nothing for a game
 * that has no entry. The params classes give each game's display name and enum value.
 */
using System.Collections.Generic;
using System.Windows.Forms;

using ECommunicator.PluginSDK;
using ECommunicator.Classes;

namespace ECommunicator
{
	namespace Games
	{
		using Games = ECommunicator.PluginSDK.Games;

		sealed class GameHandler
		{
			/// <summary>
			/// Private, so Instance is the only object and the table is filled once.
			/// </summary>
			private GameHandler()
			{
				m_games = new Dictionary<Games, IGameHandler>();
				m_games.Add(Games.Ships, new GenericGameHandler<ShipsForm, ShipsGameG>());
				m_games.Add(Games.Checkers, new GenericGameHandler<CheckersForm, CheckersGameG>());
				m_games.Add(Games.Go, new GenericGameHandler<GoForm, GoGameG>());
			}

			public static readonly GameHandler Instance = new GameHandler();

			/// <summary>
			/// Passes the contact's UIN and protocol to the handler so it can address the remote
			/// peer.
			/// </summary>
			public void StartGame(Contact user, Games game)
			{
				// Checking first means an unknown game is ignored instead of throwing
				// KeyNotFoundException.
				if (m_games.ContainsKey(game))
					m_games[game].StartGame(user.UIN, user.Protocol);
			}

			public void HandleGame(string uin, string proto, Games GameId, string s1, string s2)
			{
				if (m_games.ContainsKey(GameId))
					m_games[GameId].HandleGame(uin, proto, s1, s2);
			}

			public void EndGame(string uin, string proto, Games GameId)
			{
				if (m_games.ContainsKey(GameId))
					m_games[GameId].EndGame(uin, proto);
			}

			private Dictionary<Games, IGameHandler> m_games;
		}

		public class ShipsGameG : IGameParams
		{
			public string GetName() { return "Ships"; }
			public Games GetType() { return Games.Ships; }
		}
		public class GoGameG : IGameParams
		{
			public string GetName() { return "Go"; }
			public Games GetType() { return Games.Go; }
		}
		public class CheckersGameG : IGameParams
		{
			public string GetName() { return "Checkers"; }
			public Games GetType() { return Games.Checkers; }
		}
	}
}
