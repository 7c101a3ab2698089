/*
 * Holds the settings and the run record for one file that is run with an argument. The constructor
 * fixes the filename, argument, process flag and the derived execute flag, and their private
 * setters keep them fixed after that. Start and end times, exit code, process id, starting thread
 * count and the kill flag keep public setters, so other code can fill them in as a run goes on.
 * Until they are set, both times read DateTime.MinValue and the process id reads int.MinValue.
 */
namespace TalraDex
{
    using System;
    
    
    public class FileInfo
    {
        
        private string filename;
        
        private string argument;
        
        /// <summary>
        /// Kept exactly as it was passed to the constructor; together with a zero exit code it
        /// decides Execute.
        /// </summary>
        private bool process;
        
        /// <summary>
        /// True only when the constructor got exit code 0 and process true; for example (0, false)
        /// and (3, true) both give false.
        /// </summary>
        private bool execute;
        
        private DateTime startTime;
        
        private DateTime endTime;
        
        /// <summary>
        /// Starts as the constructor's exitcode argument, so it feeds the Execute decision; setting
        /// it later through the public setter leaves Execute as it was.
        /// </summary>
        private int exitCode;
        
        private int processId;
        
        private int threadsWhenStarted;
        
        /// <summary>
        /// Starts false and changes only when a caller uses the public setter.
        /// </summary>
        private bool tryingToKill;
        
        public string Filename
        {
            get
            {
                return this.filename;
            }
            private set
            {
                this.filename = value;
            }
        }
        
        public string Argument
        {
            get
            {
                return this.argument;
            }
            private set
            {
                this.argument = value;
            }
        }
        
        public bool Process
        {
            get
            {
                return this.process;
            }
            private set
            {
                this.process = value;
            }
        }
        
        public bool Execute
        {
            get
            {
                return this.execute;
            }
            private set
            {
                this.execute = value;
            }
        }
        
        public DateTime StartTime
        {
            get
            {
                return this.startTime;
            }
            set
            {
                this.startTime = value;
            }
        }
        
        public DateTime EndTime
        {
            get
            {
                return this.endTime;
            }
            set
            {
                this.endTime = value;
            }
        }
        
        public int ExitCode
        {
            get
            {
                return this.exitCode;
            }
            set
            {
                this.exitCode = value;
            }
        }
        
        public int ProcessId
        {
            get
            {
                return this.processId;
            }
            set
            {
                this.processId = value;
            }
        }
        
        public int nThreadsWhenStarted
        {
            get
            {
                return this.threadsWhenStarted;
            }
            set
            {
                this.threadsWhenStarted = value;
            }
        }
        
        public bool TryingToKill
        {
            get
            {
                return this.tryingToKill;
            }
            set
            {
                this.tryingToKill = value;
            }
        }
        
        /// <summary>
        /// Execute is worked out once here from exitcode and process, because its setter is private
        /// and nothing else assigns it.
        /// </summary>
        public FileInfo(string filename, string argument, int exitcode, bool process)
        {
            this.Filename = filename;
            this.Argument = argument;
            this.ExitCode = exitcode;
            this.Process = process;
            // int.MinValue shows that no process id has been recorded yet; callers can compare
            // against it before using ProcessId.
            this.ProcessId = int.MinValue;
            if ((exitcode == 0) 
                        && process)
            {
                this.Execute = true;
            }
            else
            {
                this.Execute = false;
            }
            // DateTime.MinValue in StartTime and EndTime shows that the run has not started or
            // finished yet, so a duration taken before both are assigned would not mean anything.
            this.StartTime = DateTime.MinValue;
            this.EndTime = DateTime.MinValue;
            this.TryingToKill = false;
        }
    }
}
