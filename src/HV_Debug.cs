using System;
using System.IO;

namespace HyperV_Mon
{
   /// <summary>
   /// Appends time-stamped log lines to a text file, keeping only messages whose level is at or
   /// below the current debug level.
   /// </summary>
   public class HV_Debug 
   {
      string c_Filename = "HyperV_Mon.txt";       int c_DebugLevel;        FileStream c_filestream;     short indent = 0;

      /// <summary>
      /// Every write goes through this lock, so the indent count and the file stream are used by
      /// one thread at a time.
      /// </summary>
      object WrtMsgLock = new object();    // this makes it thread safe

      public HV_Debug(string Filename, int DebugLevel) 
      {
         c_Filename = Filename;
         c_DebugLevel = DebugLevel;
         try
         {
            // Logged at level 1, so the session banner only appears when the debug level is at
            // least 1.
            WrtMsg(1, "");
            WrtMsg(1, "=========================   START OF SESSION =====================");
         }
         catch { }
      }

      public void Close()
      {
         try
         {
           if (c_filestream != null) { c_filestream.Close(); }
         }
         catch { }
      }

      public void ChangeDebugLevel(int newlevel)
      {
         // Taken under the same lock as WrtMsg, so a write on another thread sees both changes.
         lock (WrtMsgLock)
         {
            if (newlevel != c_DebugLevel)
            {
               c_DebugLevel = newlevel;
               // Clears any indentation left open by unmatched START messages.
               indent = 0;
               WrtMsg(1, "---- NEW DEBUG LEVEL SET = " + newlevel.ToString() + " ----");
            }
         }
      }

      public void WrtMsg(int level, string message)
      {
         lock (WrtMsgLock)
         {
            // A level of 0 or below is always written.
            if (level <= c_DebugLevel) 
            {
               try
               {
                  // need to decrement indentation level BEFORE we do the rest of the logging
                  if (message.EndsWith("END") && indent > 0) { indent--; }

                  // One clock reading, so the seconds and the milliseconds belong together.
                  System.DateTime now = System.DateTime.Now;
                  string output = now.ToString() + "." + now.Millisecond.ToString("D3") + " ; ";

                  for (int i = 0; i < indent; i++) { output += "  "; }

                  output += message;

                  // new log is opened in append mode
                  c_filestream = new FileStream(c_Filename, FileMode.Append, FileAccess.Write);
                  // The file is reopened and closed on each message, so no handle stays open
                  // between writes, even when a write fails.
                  try
                  {
                     c_filestream.Seek(0, SeekOrigin.End);

                     StreamWriter w = new StreamWriter(c_filestream);
                     w.WriteLine(output);
                     w.Close();
                  }
                  finally { c_filestream.Close(); }

                  // and the indentation level AFTER we do the rest of the logging
                  if (message.EndsWith("START")  && indent < 25) { indent++; }
               }
               catch { }
            }
         }
      }

   }
}
