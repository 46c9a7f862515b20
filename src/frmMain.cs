/*
 * Form-side adapter that forwards to the LansaLinCore singleton, creating one through Instance if
 * none exists. SetTitleNLecturer takes the lecturer first and swaps the order for
 * onTitleNLecturer(title, lecturer). PutChat forwards every entry as a chat message except
 * NO_ARG_START, which it skips, and EXIT, which ends the loop without closing anything. DISCONNECT
 * entries are forwarded as ordinary messages here. The other methods have empty bodies.
 */
using System;
using System.Collections.Generic;

namespace LansaLin
{
    class frmMain
    {
        public void SetTitleNLecturer(string lecturerName, string title)
        {
            LansaLinCore.Instance().onTitleNLecturer(title, lecturerName);
        }

        public void InReady()
        {
        }

        public void CreateVideoAudioIn(bool value)
        {
        }

        public void VideoAudioUIInit()
        {
        }

        public void SetAvPanelTime(TimeSpan time)
        {
        }

        public void PutChat(LinkedList<ChatOutputStruct> chats)
        {
            foreach (LansaLin.ChatOutputStruct item in chats)
            {
                switch (item.type)
                {
                    case CHAT_OUTPUT_CODE.NO_ARG_START:
                        break;
                    case CHAT_OUTPUT_CODE.EXIT:
                        return;
                    default:
                        LansaLinCore.Instance().onChatMessgae(item);
                        break;
                }
            }
        }

        public void UpdateVideoDefaultUrl()
        {
        }

        /// <summary>
        /// Never assigned, so it stays null.
        /// </summary>
        public AVPanel[] myAVPOut;
    }
}
