/*
 * Keeps one game window per contact and protocol in a two-level map, the protocol being the outer
 * key and the contact the inner one. A local start reuses an existing window or creates one set up
 * as the starter. An incoming message goes to that contact's open window; with none open, an "A"
 * message asks the user, accepting opens a non-starter window and declining sends an "R" reply
 * through the protocol. Ending a game only drops the map entry.
 */
using System.Collections.Generic;
using ECommunicator.PluginSDK;
using ECommunicator.Forms;
using System.Windows.Forms;

namespace ECommunicator.Games
{
    public sealed class GenericGameHandler<FORM, PARAMS> : IGameHandler
        where FORM : BaseGameForm, new()
        where PARAMS : IGameParams, new()
    {
        /// <summary>
        /// For a value type default(PARAMS) is not null and is used as is; for a reference type it
        /// is null, so a new instance is created.
        /// </summary>
        private PARAMS m_params = default(PARAMS) != null ? default(PARAMS) : new PARAMS();
        private Dictionary<string, Dictionary<string, FORM>> m_games = new Dictionary<string, Dictionary<string, FORM>>();

        #region IGameHandler Members

        public void StartGame(string uin, string proto)
        {
            if (!m_games.ContainsKey(proto))
                m_games.Add(proto, new Dictionary<string, FORM>());

            if (m_games[proto].ContainsKey(uin))
            {
                FORM f = m_games[proto][uin];
                f.Show();
            }
            else
            {
                FORM f = new FORM();
                f.Setup(uin, proto, true);
                m_games[proto].Add(uin, f);
                f.Show();
            }
        }

        /// <summary>
        /// Messages other than "A" are dropped when no window is open for the contact.
        /// </summary>
        public void HandleGame(string uin, string proto, string s1, string s2)
        {
            if (m_games.ContainsKey(proto) && m_games[proto].ContainsKey(uin))
            {
                FORM f = m_games[proto][uin];
                f.HandleGame(s1,s2);
            }
            else
            {
                if (s1 == "A")
                {
                    // The map is checked again inside the accept callback, since a window may have
                    // been added while the question was up.
                    MyMessageBox.QuestionBox("Play " + m_params.GetName() + " with " + uin + "?", delegate { 
                        FORM open;
                        // A window opened for the contact while the question was up is shown
                        // rather than a second one.
                        if (m_games.ContainsKey(proto) && m_games[proto].TryGetValue(uin, out open))
                        {
                            open.Show();
                            return;
                        }
                        FORM f = new FORM();
                        f.Setup(uin, proto, false);
                        if (!m_games.ContainsKey(proto))
                            m_games.Add(proto, new Dictionary<string, FORM>());
                        m_games[proto].Add(uin, f);
                        f.Show();
                    }, delegate {
                        IPluginProtocol p = MainForm.m_guiHost.GetProtocol(proto);
                        p.SendGamePacket(uin, m_params.GetType(), "R", "");
                    });
                }
            }
        }

        /// <summary>
        /// The window itself is not closed here; a later start for the same contact creates a new
        /// window.
        /// </summary>
        public void EndGame(string uin, string proto)
        {
            if (m_games.ContainsKey(proto))
            {
                if (m_games[proto].ContainsKey(uin))
                {
                    m_games[proto].Remove(uin);
                }
            }
        }

        #endregion
    }
}
