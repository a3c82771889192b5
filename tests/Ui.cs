using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Drives the forms as a user would: waits for a condition while pumping messages, and
    /// answers a message box by clicking one of its buttons.
    /// </summary>
    static class Ui
    {
        public static void WaitFor(Func<bool> condition, int seconds = 30, string what = "")
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Runs what the user does on a thread of its own, as the host's window thread, and waits
        /// for it; its failure fails the test.
        /// </summary>
        public static void Act(Action action)
        {
            Exception failure = null;
            var thread = new Thread(() => { try { action(); } catch (Exception e) { failure = e; } }) { IsBackground = true };
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "timed out with " + Describe());
            if (failure != null) throw new Exception("failed", failure);
        }

        public static T Control<T>(Control parent, string text = null) where T : Control
        {
            return parent.Controls.OfType<T>().First(c => text == null || c.Text == text);
        }

        static Form FindMessageBox()
        {
            try
            {
                return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" || f.GetType().Name == "DialogForm");
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// On another thread, waits for the next message box or file dialog, types the file name
        /// into a file dialog, clicks the button and hands back the box's text; the task ends with
        /// null when no box came within the time.
        /// </summary>
        public static System.Threading.Tasks.Task<string> Answer(string button, string fileName = null, int seconds = 30)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                DateTime end = DateTime.Now.AddSeconds(seconds);
                while (DateTime.Now < end)
                {
                    Form box = FindMessageBox();
                    if (box != null && box.IsHandleCreated && box.Visible)
                    {
                        // Showing fills in the dialog after it becomes visible.
                        Thread.Sleep(500);
                        string text = null;
                        box.Invoke((MethodInvoker)delegate
                        {
                            text = string.Join(" ", box.Controls.Cast<Control>().Select(c => c.Text)) + " " + GetMessage(box);
                            if (fileName != null)
                                box.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle != ComboBoxStyle.DropDownList).Text = fileName;
                            box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
                        });
                        return text;
                    }
                    Thread.Sleep(50);
                }
                return null;
            });
        }

        static string Describe()
        {
            Form box = FindMessageBox();
            return box == null ? "no box" : box.Text + ": " + GetMessage(box);
        }

        static string GetMessage(Form box)
        {
            var field = box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            return field == null ? "" : (string)field.GetValue(box);
        }
    }
}
