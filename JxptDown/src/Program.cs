/*
 * Starts the Windows Forms app, setting the space-joined arguments as Form1's input before
 * Application.Run shows it.
 */
using System;
using System.Windows.Forms;

namespace JxptDown
{
    static class Program
    {
        /// <summary>
        /// 入口：参数以空格连接后作为一条任务交给 Form1
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Form1 form = new Form1();
            form.input = string.Join(" ", args);
            Application.Run(form);
        }
    }
}
