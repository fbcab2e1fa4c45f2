/*
 * Creates Form1 and runs the Windows Forms message loop until that form closes.
 */
using System;
using System.Windows.Forms;

namespace mtelnet
{
    static class Program
    {
        /// <summary>

        /// アプリケーションのメイン エントリ ポイントです。

        /// </summary>


        [MTAThread]
        static void Main()
        {

            Application.Run(new Form1());
        }
    }
}
