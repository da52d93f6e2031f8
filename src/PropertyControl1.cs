/*
 * Settings dialog: the constructor copies the host name, poll interval in milliseconds, debug
 * level and scrolling flag into the public fields and the controls, and Apply reads the controls
 * back into those fields before closing with DialogResult true. Cancel closes with false and
 * leaves the constructor's values, so callers read the fields after the dialog returns.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Management;

namespace HyperV_Mon
{
   /// <summary>
   /// Interaction logic for PropertyControl.xaml
   /// </summary>
   public partial class PropertyControl1 : Window
   {
      public string c_FinalHostname;
      public int c_FinalTimerMs;
      public int c_DebugLevel;
      public bool c_EnableScrolling;

      public PropertyControl1(string hostname, int TimerMs, int DebugLevel, bool EnableScrolling)
      {
         InitializeComponent();
         c_FinalHostname = hostname;
         c_FinalTimerMs = TimerMs;
         c_DebugLevel = DebugLevel;
         c_EnableScrolling = EnableScrolling;

         // update display from inputs
         TB_RPN.Text = hostname;
         SL_DB.Value = DebugLevel;
         // The slider works in seconds, so 2500 ms shows as 2.5.
         SL_PI.Value = TimerMs / 1000.0;
         EnScrollCheck.IsChecked = EnableScrolling;
      }

      private void Button_Apply_Click(object sender, RoutedEventArgs e)
      {
         c_FinalHostname = TB_RPN.Text;

         double newDB = SL_DB.Value;
         // A negative slider value keeps the earlier debug level.
         if (newDB >= 0) { c_DebugLevel = Convert.ToInt32(newDB); }

         double newPoll = SL_PI.Value * 1000.0;
         // The poll interval has a floor of 500 ms; a slider value of 0.3 gives 300, which becomes
         // 500.
         if (newPoll < 500) { c_FinalTimerMs = 500; }
         else { c_FinalTimerMs = Convert.ToInt32(newPoll); }

         c_EnableScrolling = EnScrollCheck.IsChecked.Value;

         this.DialogResult = true;
      }

      private void Button_Cancel_Click(object sender, RoutedEventArgs e)
      {
         this.DialogResult = false;
      }
   }
}
