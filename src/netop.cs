/*
 * Handles the client side of Telnet option negotiation. The caller passes each received byte to
 * do_nego, which returns true when the byte belongs to an IAC command or subnegotiation and false
 * when it is ordinary terminal data. Completed commands go to the WILL, WONT, DO, DONT or SB
 * handlers. These record agreed options in telnet_remote (host side) and telnet_local (this side),
 * switch Form1's echo flag, and reply through telnet_answer and the form's TCP object. When
 * negotiate_display is set, the host's commands and the replies are written to the terminal on the
 * form's UI thread.
 */
using System.Windows.Forms;


namespace mtelnet
{
    public class netop
    {
#region variable
        /// <summary>
        /// Subnegotiation codes for TERMINAL-TYPE: the host sends SEND, and the reply carries IS
        /// followed by the type name.
        /// </summary>
        private const int IS = 0;
        private const int SEND = 1;

        /// <summary>
        /// Telnet command bytes. The verbs SB, WILL, WONT, DO and DONT are the consecutive values
        /// 250 to 254, which do_nego tests as one range.
        /// </summary>
        private const int TN_DM = 242;
        private const int IAC = 255;
        private const int SE = 240;
        private const int SB = 250;
        private const int WILL = 251;
        private const int WONT = 252;
        private const int DO = 253;
        private const int DONT = 254;

        private const int TN_TRANSMIT_BINARY = 0;
        private const int TN_ECHO = 1;
        private const int TN_SUPPRESS_GA = 3;
        private const int TN_STATUS = 5;
        private const int TN_TIMING_MARK = 6;

        /// <summary>
        /// Upper option bound in the WONT and DONT handlers; option bytes above it are answered
        /// without touching the 255-entry tables.
        /// </summary>
        private const int TELNET_NOPTIONS = 250;
        private const int TN_TERMTYPE = 24;

        /// <summary>
        /// Verb byte seen after the current IAC. It is 0 right after a new IAC, so a command with
        /// no verb reaches no handler.
        /// </summary>
        private int iac_manner;
        /// <summary>
        /// True from an IAC byte until its command finishes; while it is set, do_nego consumes
        /// every byte.
        /// </summary>
        private bool iac_mode;
        private bool negotiate_display;    /* 全error表示 */
        /// <summary>
        /// Subnegotiation buffer. Slot 0 holds the option and later slots hold the payload,
        /// including the IAC that precedes SE.
        /// </summary>
        private bool sb_mode;
        private int sb_index;
        private byte[] sb_data = new byte[81];

        /// <summary>
        /// Option states indexed by option byte: telnet_local marks options this client agreed to
        /// perform, telnet_remote those accepted from the host.
        /// </summary>
        private bool[] telnet_local = new bool[255];   /* 自分 */
        private bool[] telnet_remote = new bool[255];  /* 先方 */
        private Form1 m_form;
#endregion

        /// <summary>
        /// Sends IAC DO TIMING-MARK (255 253 6). If the host answers WILL TIMING-MARK,
        /// telnet_option_will has no case for it and replies DONT.
        /// </summary>
        public void keep_alive()
        {
            telnet_answer(DO, TN_TIMING_MARK);
        }

        /// <summary>
        /// Control.Invoke runs the form's m_vtwrite delegate on the form's UI thread, so
        /// negotiation text can be written from the thread that calls do_nego.
        /// </summary>
        private void vtwrite(string s)
        {
            this.m_form.Invoke(m_form.m_vtwrite, s);
        }

        private void send_to_net(byte[] ary, int size)
        {
            this.m_form.mytcp.send_to_net(ary, size);
        }


        /// <summary>
        /// Only sets Form1's param_echo; false is the no-local-echo setting used when the host
        /// echoes.
        /// </summary>
        private void my_local_echo(bool typ)
        {
            m_form.param_echo = typ;
        }

        /// <summary>
        /// Keeps the form for echo, screen, terminal-type and network access; every option starts
        /// off.
        /// </summary>
        public netop(Form1 form)
        {
            this.m_form = form;
            for (int i = 0; i < IAC; i++)
            {
                telnet_local[i] = false;
                telnet_remote[i] = false;
            }
        }

        /*
        * 表示用
        */
        string getopcode(byte opcode)
        {
            if (opcode == WILL) return (" WILL");
            else if (opcode == WONT) return (" WONT");
            else if (opcode == DO) return (" DO");
            else if (opcode == DONT) return (" DONT");
            else return (" BUG");
        }

        string gettype(byte typ)
        {
            switch (typ)
            {
                case TN_TRANSMIT_BINARY:
                    return ("TN_TRANSBIT_BINARY");
                case TN_SUPPRESS_GA:
                    return ("TN_SUPPRESS_GA");
                case TN_STATUS:
                    return ("TN_STATUS");
                case TN_TIMING_MARK:
                    return ("TN_TIMING_MARK");
                case TN_ECHO:
                    return ("TN_ECHO");

                case TN_TERMTYPE:
                    return ("TN_TERMTYPE");

                case TELNET_NOPTIONS:
                    return ("TELNET_NOPTIONS");
                default:
                    return " " + typ;
            }
        }
        /* end for debug */


        /* 返答する */
        private void telnet_answer(byte opcode, byte ch)
        {
            // Replies are normally three bytes: IAC, verb, option. For example, a DO ECHO answer
            // goes out as 255 253 1.
            byte[] answer = new byte[6];

            answer[0] = IAC;
            answer[1] = opcode;
            answer[2] = ch;
            answer[3] = (byte)' ';
            answer[4] = (byte)' ';
            answer[5] = 0;
            if (opcode == TN_TERMTYPE) send_to_net(answer, 6);
            else send_to_net(answer, 3);
            if (negotiate_display) { this.vtwrite("CLIENT: IAC " + getopcode(opcode) + gettype(ch) + "\n\r"); }

        }

        /* 自分の意志 */
        private void telnet_option_will(byte ch)
        {
            byte opcode;

            if (negotiate_display) { this.vtwrite("HOST: IAC WILL " + gettype(ch) + " \n\r"); }
            // An option is accepted only on the first WILL. If it is already recorded as remote,
            // the method returns without replying, so repeated WILLs cannot start an endless
            // exchange of acknowledgments.
            switch (ch)
            {
                case TN_ECHO:   /* 自分がリピートする */

                    my_local_echo(false);          /* ローカルのエコーはなし */
                    // Our own ECHO flag is cleared too, so at most one side is recorded as
                    // echoing.
                    telnet_local[ch] = false;
                    if (telnet_remote[ch] == false)
                    {
                        telnet_remote[ch] = true;
                        opcode = DO;
                    }
                    else return;
                    break;

                case TN_TRANSMIT_BINARY:    /* バイナリ送信 */
                case TN_SUPPRESS_GA:    /* Go aheadはやめ */
                case TN_TERMTYPE:    /* terminal type */
                    if (telnet_remote[ch] == false)
                    {
                        telnet_remote[ch] = true;
                        opcode = DO;
                    }
                    else return;
                    break;

                // Unknown options are refused with DONT on every WILL and are not recorded,
                // leaving both tables unchanged.
                default:                /* そんなの知らない */
                    opcode = DONT;
                    break;

            }
            telnet_answer(opcode, ch);
        }

        /* 自分の意志(拒否された) */
        private void telnet_option_wont(byte ch)
        {

            if (negotiate_display) { this.vtwrite("HOST: IAC WONT " + gettype(ch) + "\n\r"); }
            // A WONT is acknowledged with DONT only when the option was recorded as enabled; a
            // WONT for an option already off gets no reply.
            switch (ch)
            {
                case TN_ECHO:   /* 自分がリピートする */

                    // Local echo is turned back on even when ECHO was never recorded as remote.
                    my_local_echo(true);

                    if (telnet_remote[ch] == true)
                    {
                        telnet_remote[ch] = false;
                    }
                    else return;
                    break;

                default:                /* そんなの知らない */
                    // Option bytes above 250 skip the table lookup and get a DONT reply directly.
                    if (ch > TELNET_NOPTIONS) break;
                    if (telnet_remote[ch] == true)
                    {
                        telnet_remote[ch] = false;
                    }
                    else return;
                    break;

            }
            telnet_answer(DONT, ch);
        }

        /* SB 処理 */
        private void telnet_option_sb()
        {
            int i;

            if (negotiate_display)
            {
                this.vtwrite("HOST: IAC SB " + gettype(sb_data[0]));
                // The log loop stops before sb_data[sb_index - 1], which is the IAC stored just
                // before SE.
                for (i = 1; i < sb_index - 1; i++)
                {
                    this.vtwrite(" " + sb_data[i]);
                }
                this.vtwrite(" SE\n\r");
            }
            // Only a SEND request for TERMINAL-TYPE gets an answer; any other subnegotiation is at
            // most logged.
            switch (sb_data[1])
            {
                case SEND:          // SB 0x01
                    switch (sb_data[0])
                    {
                        case TN_TERMTYPE: // TERMINAL TYPE
                            {
                                int len = m_form.param_termtype.Length;
                                // The reply is IAC SB TERMTYPE IS, the name, then IAC SE, which is
                                // 6 bytes plus the name. For "VT100" it is 11 bytes: 255 250 24 0
                                // 86 84 49 48 48 255 240.
                                byte[] answer = new byte[4 + len + 2];

                                answer[0] = IAC;
                                answer[1] = SB;
                                answer[2] = TN_TERMTYPE;
                                answer[3] = IS;

                                // Each char is cast to byte, keeping only its low 8 bits, so only
                                // ASCII names go out unchanged.
                                for (i = 0; i < len; i++)
                                {
                                    answer[4 + i] = (byte)m_form.param_termtype[i];
                                }
                                // answer[4+i]は文字列の次

                                answer[4 + len] = IAC;
                                answer[4 + len + 1] = SE;
                                send_to_net(answer, 6 + len);
                                if (negotiate_display)
                                {
                                    this.vtwrite("CLIENT: IAC SB TERMTYPE IS " + m_form.param_termtype + "  IAC SE\n\r");
                                }
                            }
                            break;
                    }
                    break;
            }
        }
        /* 相手の意志 */
        private void telnet_option_do(byte ch)
        {
            byte opcode;

            if (negotiate_display) { this.vtwrite("HOST: IAC DO " + gettype(ch) + "\n\r"); }
            switch (ch)
            {
                case TN_ECHO:   // パスワード入力時などRECEIVE ECHOはDistantが持つ

                    // DO ECHO sets param_echo true and clears the host's ECHO flag; WILL is sent
                    // only the first time.
                    my_local_echo(true);

                    telnet_remote[ch] = false;
                    if (telnet_local[ch] == false)
                    {
                        telnet_local[ch] = true;
                        opcode = WILL;
                    }
                    else return;
                    break;

                case TN_TERMTYPE:    /* terminal TYPE */
                    // DO TERMINAL-TYPE also clears the screen buffer, homes the cursor to 1,1 and
                    // writes CRLF on the UI thread before the WILL reply. This happens on every
                    // DO, even a repeated one that gets no reply.
                    m_form.init_vram();
                    m_form.xvt.xcor = 1;
                    m_form.xvt.ycor = 1;
                    this.m_form.Invoke(this.m_form.m_vtwrite, "\r\n");

                    if (telnet_local[ch] == false)
                    {
                        telnet_local[ch] = true;
                        opcode = WILL;
                    }
                    else return;
                    break;

                case TN_SUPPRESS_GA:    /* Go Ahead は送らないでネ */
                    if (telnet_local[ch] == false)
                    {
                        telnet_local[ch] = true;
                        opcode = WILL;
                    }
                    else return;
                    break;

                // Any option without a case here, including BINARY and STATUS, is refused with
                // WONT.
                default:
                    opcode = WONT;
                    break;
            }
            telnet_answer(opcode, ch);
        }
        /* 相手の意志(拒否された) */
        private void telnet_option_dont(byte ch)
        {

            if (negotiate_display) { this.vtwrite("HOST: IAC DONT " + gettype(ch) + "\n\r"); }
            switch (ch)
            {
                case TN_ECHO:   /* 自分がリピートする */

                    // DONT ECHO switches local echo off, as telnet_option_will's ECHO case does.
                    my_local_echo(false);

                    if (telnet_local[ch] == true)
                    {
                        telnet_local[ch] = false;
                    }
                    else return;
                    break;

                default:                /* そんなの知らない */
                    // As in telnet_option_wont, options above 250 skip the table and are answered
                    // WONT.
                    if (ch > TELNET_NOPTIONS) break;
                    if (telnet_local[ch] == true)
                    {
                        telnet_local[ch] = false;
                    }
                    else return;
                    break;

            }
            telnet_answer(WONT, ch);
        }

        /* 受信データからネゴシエーションか判定 */
        public bool do_nego(byte ch)
        {
            // Inside a subnegotiation every byte is consumed. The first 240 (SE) byte ends it, and
            // telnet_option_sb then handles the stored bytes.
            if (sb_mode)
            {
                if (ch == SE)
                {   // IAC ... IAC SEで完結
                    sb_mode = false;
                    telnet_option_sb();
                }
                else
                {
                    // Example: IAC SB 24 1 IAC SE leaves sb_data as 24 1 255 with sb_index 3 when
                    // SE arrives. Bytes after index 79 are dropped, so the 81-byte array cannot
                    // overflow.
                    if (sb_index < 80)
                        sb_data[sb_index++] = ch;
                }
            }
            else
            {
                // Trace of IAC DO TERMINAL-TYPE (255 253 24): 255 sets iac_mode, 253 is stored in
                // iac_manner, and 24 clears iac_mode and calls telnet_option_do(24). All three
                // bytes return true.
                if (ch == IAC || iac_mode)
                {
                    // Verb bytes 250 to 254 only record the verb; the option byte that follows
                    // completes the command.
                    if (ch >= SB && ch < IAC)
                        iac_manner = ch;
                    else if (ch == IAC)
                    {
                        // IAC IAC is the data byte 255 (RFC 854): the second IAC goes on as data.
                        if (iac_mode)
                        {
                            iac_mode = false;
                            return false;
                        }
                        // A fresh IAC clears iac_manner, so a verb left over from an earlier
                        // command is not reused.
                        iac_mode = true;
                        iac_manner = 0;
                    }
                    else if (ch == TN_DM)
                    {
                        // DM（Data Mark) synch/ force brute force flushinga data queue
                        if (negotiate_display)
                        {
                            vtwrite("HOST: IAC DM\n\r");
                        }
                        // Data Mark just ends the command here; nothing is flushed, but the byte
                        // is still consumed.
                        iac_mode = false;
                    }
                    else
                    {
                        // Any other byte is the option for the verb after this IAC; a command
                        // without one (NOP, GA, AYT) is dropped.
                        iac_mode = false;
                        switch (iac_manner)
                        {
                            case WILL:
                                telnet_option_will(ch);
                                break;
                            case WONT:
                                telnet_option_wont(ch);
                                break;
                            case DO:
                                telnet_option_do(ch);
                                break;
                            case DONT:
                                telnet_option_dont(ch);
                                break;
                            // SB starts collection: the option goes into slot 0, and the sb_mode
                            // branch above appends the bytes that follow.
                            case SB:
                                sb_index = 1;
                                sb_data[0] = ch;
                                sb_mode = true;
                                break;
                        }
                    }
                }
                else
                {
                    // A byte outside any command is terminal data for the caller.
                    return false;
                }
            }
            // Every byte that reaches here was part of negotiation, so the caller does not treat
            // it as screen data.
            return true;
        }
    }

}
