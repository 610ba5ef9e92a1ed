// Test helper: plays the user answering the add-in's Windows Forms message boxes (under Mono and Xvfb),
// keeping their texts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ElneNia.SoltaRo.AddIn.Tests
{
    internal static class MessageBoxes
    {
        /// <summary>Runs the action; each message box it opens is read and closed.</summary>
        public static List<string> Answer(Action action)
        {
            var texts = new List<string>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        texts.Add(form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string ?? form.Text);
                        form.Close();
                    }
                };
                timer.Start();
                action();
            }
            return texts;
        }
    }
}
