using System;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using Windows7.DesktopIntegration.WindowsForms;
using TorbeRel;
using TalraDex.Properties;
using System.Collections.Generic;

namespace TalraDex {
public class Genbatch: Form {
   private Label labelIndex;	
   private Label labelStartTime;
   private Label labelElapsed;
   private Label labelRemaining;
   private Label xlabelStartTime;
   private Label xlabelElapsed;
   private Label xlabelIndex;
   private Label xlabelRemaining;
   private Label xlabelMean;
   private Label labelMean;
   private ComboBox comboBoxThreads;
   private Label labelMessage;
   private Label labelNumberProcessors;
   private Label labelFault;
   private Label labelWarning;
   private ToolTip tipWarning;
   private ToolTip tipFault;
   /*
   Instance parameters
   */
   private System.ComponentModel.IContainer components = null;
   int testfile=0;
   int testexit=0;
   /*
   Communication parameters
   */
   private string daldevoProgram = "Simulation.gen";
   private string daldevoBstFile = "Simulation.bst";
   private string daldevoOutFile = "Simulation.lis";
   private string title = "Genbatch Simulation ...";
   private string message = "This is a rather long message which will not be wrapped";
   private string workdirectory;
   private string directory = @"Temporary\";
   private List<FileInfo> jobs;
   private string exeFilename = @"C:\Program Files\Gen15Ed\Bin\GenBatch.exe";
   private Color colorProgressBar = Color.FromArgb(0,255,0);
   private int sleepMilliSeconds = 1000;
   private int threadMaximum = 4;
   private bool exitWhenCompleted = true;
   private string deleteFiles = "INPUTOUTPUTBACKINGSTORE";
   private string backExtension = "bst";
   private string outExtension = "lis";
   private int outWidth = 86;
   private string daldevoBatchProgram = "Simulation-Batch.gen";
   private string collectResults = @"Simulation-Collect.gen|Simulation-Collect.lis|Temporary\Simulation-Collect.bst";
   private string formPosition = "BR";
   /*
   Data parameters
   */
   private DateTime startTime;
   private string localFile;
   private readonly object countLock;
   private int localThreadMaximum;
   private int threadCount;
   private int threadFinished;
   private int threadWarning;
   private int threadFault;
   private int numberJobs;
   /*
	Form parameters
	*/
	private int windowState;
	private Point lastFormLocation;
	private int fullFormHeight;
	private System.Windows.Forms.ProgressBar progressBar;
	/*
	Timing parameters
	*/
   TimeSpan totalRunTime;
   int saveSleepMilliSeconds = 500;  //save during 'pause'
   long[] TimingSumTimeTicks;
	int[] TimingNfinished;
	bool flashProgressBar=false;
  	private bool OSisWindows7orBeyond = false;
   private bool isGenBatch = true;
   private bool postProcessed = false;

   private int startNprocessors=0;

   private delegate void BarDelegate(); 

   protected override void Dispose(bool disposing) {
      if (disposing && components != null) {
         components.Dispose();
      }
      base.Dispose(disposing);
   }

   private void InitializeComponent()
   {
       this.components = new System.ComponentModel.Container();
       this.labelIndex = new System.Windows.Forms.Label();
       this.labelStartTime = new System.Windows.Forms.Label();
       this.labelElapsed = new System.Windows.Forms.Label();
       this.labelRemaining = new System.Windows.Forms.Label();
       this.xlabelStartTime = new System.Windows.Forms.Label();
       this.xlabelElapsed = new System.Windows.Forms.Label();
       this.xlabelIndex = new System.Windows.Forms.Label();
       this.xlabelRemaining = new System.Windows.Forms.Label();
       this.xlabelMean = new System.Windows.Forms.Label();
       this.labelMean = new System.Windows.Forms.Label();
       this.comboBoxThreads = new System.Windows.Forms.ComboBox();
       this.labelMessage = new System.Windows.Forms.Label();
       this.labelNumberProcessors = new System.Windows.Forms.Label();
       this.labelFault = new System.Windows.Forms.Label();
       this.labelWarning = new System.Windows.Forms.Label();
       this.tipWarning = new System.Windows.Forms.ToolTip(this.components);
       this.tipFault = new System.Windows.Forms.ToolTip(this.components);
       this.SuspendLayout();
       // 
       // labelIndex
       // 
       this.labelIndex.AutoSize = true;
       this.labelIndex.Location = new System.Drawing.Point(11, 114);
       this.labelIndex.Name = "labelIndex";
       this.labelIndex.Size = new System.Drawing.Size(36, 13);
       this.labelIndex.TabIndex = 3;
       this.labelIndex.Text = "Index:";
       // 
       // labelStartTime
       // 
       this.labelStartTime.AutoSize = true;
       this.labelStartTime.Location = new System.Drawing.Point(11, 68);
       this.labelStartTime.Name = "labelStartTime";
       this.labelStartTime.Size = new System.Drawing.Size(56, 13);
       this.labelStartTime.TabIndex = 4;
       this.labelStartTime.Text = "Started at:";
       // 
       // labelElapsed
       // 
       this.labelElapsed.AutoSize = true;
       this.labelElapsed.Location = new System.Drawing.Point(11, 91);
       this.labelElapsed.Name = "labelElapsed";
       this.labelElapsed.Size = new System.Drawing.Size(70, 13);
       this.labelElapsed.TabIndex = 5;
       this.labelElapsed.Text = "Elapsed time:";
       // 
       // labelRemaining
       // 
       this.labelRemaining.AutoSize = true;
       this.labelRemaining.Location = new System.Drawing.Point(11, 160);
       this.labelRemaining.Name = "labelRemaining";
       this.labelRemaining.Size = new System.Drawing.Size(82, 13);
       this.labelRemaining.TabIndex = 6;
       this.labelRemaining.Text = "Remaining time:";
       // 
       // xlabelStartTime
       // 
       this.xlabelStartTime.AutoSize = true;
       this.xlabelStartTime.Location = new System.Drawing.Point(100, 68);
       this.xlabelStartTime.Name = "xlabelStartTime";
       this.xlabelStartTime.Size = new System.Drawing.Size(35, 13);
       this.xlabelStartTime.TabIndex = 7;
       this.xlabelStartTime.Text = "label1";
       // 
       // xlabelElapsed
       // 
       this.xlabelElapsed.AutoSize = true;
       this.xlabelElapsed.Location = new System.Drawing.Point(100, 91);
       this.xlabelElapsed.Name = "xlabelElapsed";
       this.xlabelElapsed.Size = new System.Drawing.Size(35, 13);
       this.xlabelElapsed.TabIndex = 8;
       this.xlabelElapsed.Text = "label2";
       // 
       // xlabelIndex
       // 
       this.xlabelIndex.AutoSize = true;
       this.xlabelIndex.Location = new System.Drawing.Point(100, 114);
       this.xlabelIndex.Name = "xlabelIndex";
       this.xlabelIndex.Size = new System.Drawing.Size(35, 13);
       this.xlabelIndex.TabIndex = 9;
       this.xlabelIndex.Text = "label3";
       // 
       // xlabelRemaining
       // 
       this.xlabelRemaining.AutoSize = true;
       this.xlabelRemaining.Location = new System.Drawing.Point(100, 160);
       this.xlabelRemaining.MaximumSize = new System.Drawing.Size(112, 17);
       this.xlabelRemaining.MinimumSize = new System.Drawing.Size(112, 17);
       this.xlabelRemaining.Name = "xlabelRemaining";
       this.xlabelRemaining.Size = new System.Drawing.Size(112, 17);
       this.xlabelRemaining.TabIndex = 10;
       this.xlabelRemaining.Text = "12:34:56   10 days";
       // 
       // xlabelMean
       // 
       this.xlabelMean.AutoSize = true;
       this.xlabelMean.Location = new System.Drawing.Point(100, 137);
       this.xlabelMean.Name = "xlabelMean";
       this.xlabelMean.Size = new System.Drawing.Size(35, 13);
       this.xlabelMean.TabIndex = 12;
       this.xlabelMean.Text = "label4";
       // 
       // labelMean
       // 
       this.labelMean.AutoSize = true;
       this.labelMean.Location = new System.Drawing.Point(11, 137);
       this.labelMean.Name = "labelMean";
       this.labelMean.Size = new System.Drawing.Size(59, 13);
       this.labelMean.TabIndex = 11;
       this.labelMean.Text = "Mean time:";
       // 
       // comboBoxThreads
       // 
       this.comboBoxThreads.FormattingEnabled = true;
       this.comboBoxThreads.Location = new System.Drawing.Point(103, 180);
       this.comboBoxThreads.Name = "comboBoxThreads";
       this.comboBoxThreads.Size = new System.Drawing.Size(40, 21);
       this.comboBoxThreads.TabIndex = 13;
       this.comboBoxThreads.SelectedIndexChanged += new System.EventHandler(this.comboBoxThreads_SelectedIndexChanged);
       // 
       // labelMessage
       // 
       this.labelMessage.Location = new System.Drawing.Point(11, 45);
       this.labelMessage.MaximumSize = new System.Drawing.Size(202, 13);
       this.labelMessage.MinimumSize = new System.Drawing.Size(202, 13);
       this.labelMessage.Name = "labelMessage";
       this.labelMessage.Size = new System.Drawing.Size(202, 13);
       this.labelMessage.TabIndex = 14;
       this.labelMessage.Text = "Message Message Message Message Message Message Message Message Message Message ";
       // 
       // labelNumberProcessors
       // 
       this.labelNumberProcessors.AutoSize = true;
       this.labelNumberProcessors.Location = new System.Drawing.Point(11, 183);
       this.labelNumberProcessors.Name = "labelNumberProcessors";
       this.labelNumberProcessors.Size = new System.Drawing.Size(72, 13);
       this.labelNumberProcessors.TabIndex = 15;
       this.labelNumberProcessors.Text = "# Processors:";
       // 
       // labelFault
       // 
       this.labelFault.AutoSize = true;
       this.labelFault.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
       this.labelFault.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
       this.labelFault.Location = new System.Drawing.Point(185, 124);
       this.labelFault.MaximumSize = new System.Drawing.Size(28, 0);
       this.labelFault.MinimumSize = new System.Drawing.Size(28, 0);
       this.labelFault.Name = "labelFault";
       this.labelFault.Size = new System.Drawing.Size(28, 13);
       this.labelFault.TabIndex = 16;
       this.labelFault.Text = ">99";
       this.labelFault.TextAlign = System.Drawing.ContentAlignment.TopCenter;
       // 
       // labelWarning
       // 
       this.labelWarning.AutoSize = true;
       this.labelWarning.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
       this.labelWarning.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(192)))), ((int)(((byte)(0)))));
       this.labelWarning.Location = new System.Drawing.Point(185, 102);
       this.labelWarning.MaximumSize = new System.Drawing.Size(28, 0);
       this.labelWarning.MinimumSize = new System.Drawing.Size(28, 0);
       this.labelWarning.Name = "labelWarning";
       this.labelWarning.Size = new System.Drawing.Size(28, 13);
       this.labelWarning.TabIndex = 17;
       this.labelWarning.Text = ">99";
       this.labelWarning.TextAlign = System.Drawing.ContentAlignment.TopCenter;
       // 
       // Genbatch
       // 
       this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
       this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
       this.ClientSize = new System.Drawing.Size(229, 211);
       this.Controls.Add(this.labelWarning);
       this.Controls.Add(this.labelFault);
       this.Controls.Add(this.labelNumberProcessors);
       this.Controls.Add(this.labelMessage);
       this.Controls.Add(this.comboBoxThreads);
       this.Controls.Add(this.xlabelMean);
       this.Controls.Add(this.labelMean);
       this.Controls.Add(this.xlabelRemaining);
       this.Controls.Add(this.xlabelIndex);
       this.Controls.Add(this.xlabelElapsed);
       this.Controls.Add(this.xlabelStartTime);
       this.Controls.Add(this.labelRemaining);
       this.Controls.Add(this.labelElapsed);
       this.Controls.Add(this.labelStartTime);
       this.Controls.Add(this.labelIndex);
       this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
       this.MaximizeBox = false;
       this.Name = "Genbatch";
       this.Text = "Genbatch";
       this.Activated += new System.EventHandler(this.Genbatch_Activated);
       this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Genbatch_FormClosing);
       this.Click += new System.EventHandler(this.Genbatch_Click);
       this.ResumeLayout(false);
       this.PerformLayout();
   }

   /// <summary>
   /// Reads the parameter file one line at a time in a fixed order, so the order of reads is the
   /// file format. Convert.ToInt16 throws on a non-numeric line or on a value outside
   /// -32768..32767, and the file is deleted after it is read.
   /// </summary>
   public Genbatch( string file) {
		InitializeComponent();
		
		localFile=file;

		//
		// Operating System ?
		//
		string osVersion = Utils.getOSInfo(false);
		// A version of "7" or an empty string enables the taskbar progress in UpdateBar.
		if (osVersion == "7" || osVersion == "") { // === "" to be safe
  		   OSisWindows7orBeyond = true;
		} else {
  		   OSisWindows7orBeyond = false;
		}

      //
      // Read in values from the file
      //
      System.IO.StreamReader reader=new System.IO.StreamReader(file);

      testfile = Convert.ToInt16(reader.ReadLine());
      testexit = Convert.ToInt16(reader.ReadLine());
      daldevoProgram = Utils.readString(reader);
      daldevoBstFile = Utils.readString(reader);
      daldevoOutFile = Utils.readString(reader);
      title = Utils.readString(reader);
      message = Utils.readString(reader);
      // A single space stands for "no message". FormInitialize then hides the message row and
      // moves the other rows up.
      if (message==" ") message="";
      workdirectory= Utils.readString(reader);
      directory= Utils.readString(reader);
      exeFilename= Utils.readString(reader);
      // The check ignores case. It decides whether exit codes are mapped in ProcessFile or passed
      // through.
      isGenBatch = exeFilename.ToLower().EndsWith("genbatch.exe");

      // The file gives seconds. For example, 2 becomes 2000 ms between polls for a free slot.
      sleepMilliSeconds = 1000 * Convert.ToInt16(reader.ReadLine());
      saveSleepMilliSeconds = sleepMilliSeconds;
      threadMaximum = Convert.ToInt16(reader.ReadLine());
      if (reader.ReadLine()=="YES") {
         exitWhenCompleted = true;
      } else {
         exitWhenCompleted = false;
      }

      deleteFiles = reader.ReadLine();
      backExtension = reader.ReadLine();
      outExtension = reader.ReadLine();
      outWidth = Convert.ToInt16(reader.ReadLine());

      // The colour line is "red|green|blue". Color.FromArgb throws if a part is outside 0..255.
      string parameter = reader.ReadLine();
      string[] result = parameter.Split('|');

      int red=Convert.ToInt16(result[0]), 
          green=Convert.ToInt16(result[1]), 
          blue=Convert.ToInt16(result[2]);

      colorProgressBar = Color.FromArgb(red,green,blue);

      formPosition = Utils.readString(reader);
      daldevoBatchProgram = reader.ReadLine();
      collectResults = Utils.readString(reader);
      // Each job line has at least four '|' fields. Field 3 equal to 0 means skip the job. Only
      // jobs to run are counted in numberJobs, which is the progress bar maximum.
      int n = Convert.ToInt16(reader.ReadLine());
      jobs=new List<FileInfo>();
      numberJobs=0;
      for (int p=0; p<n; p++) {
         string line = reader.ReadLine();
         result = line.Split('|');
         int exitCode=Convert.ToInt16(result[2]);
         bool isRun=true;
         if (Convert.ToInt16(result[3])==0) {
            isRun=false;
         }
         jobs.Add(new FileInfo(result[0],result[1],exitCode,isRun));
         if (jobs[p].Execute) {
            numberJobs++;
         }
      }
      reader.Close();
      System.IO.File.Delete(file);

      // The directory may be relative to workdirectory. After this it holds an absolute path, used
      // as the working directory of every child. Relative files written later, such as Coutput.dat
      // and the report, also land here.
      System.IO.Directory.SetCurrentDirectory(workdirectory);
      System.IO.Directory.SetCurrentDirectory(directory);
      directory = System.IO.Directory.GetCurrentDirectory();
      int processors=System.Environment.ProcessorCount;

      // Zero or less means three quarters of the processors, rounded up: 8 gives 6, 6 gives
      // ceil(4.5) = 5. The value is also capped at the processor count, which keeps it a valid
      // combo box index and timing index.
      if (threadMaximum<=0) {
         threadMaximum = Convert.ToInt16(System.Math.Ceiling(processors*3.0/4));
      } else if (threadMaximum>processors) {
         threadMaximum = processors;
      } else {
         // Fine
      }

      // Setup timing 
      TimingSumTimeTicks = new long[processors+1];
      TimingNfinished = new int[processors+1];
      for (int count=0; count<processors; count++) {
         TimingSumTimeTicks[count]=0;
         TimingNfinished[count]=0;
      }

      // Must run after threadMaximum and numberJobs are final, because it sets the bar maximum and
      // the combo box selection from them. It also shows the form, which creates the handle
      // BeginInvoke needs at the end of the constructor.
      FormInitialize();

		// Start the threads

		countLock = new Object();
		localThreadMaximum=threadMaximum;
		threadCount=0;
		threadFinished=0;
		threadWarning=0;
		threadFault=0;

		windowState=0;
		lastFormLocation=new Point(Location.X,Location.Y);
		totalRunTime=new TimeSpan(0,0,0);
		startTime=DateTime.Now;

      // ExitCode -1 is preset, so a job that never starts still reports as stopped. All jobs are
      // queued at once; each one waits in ProcessFile for a free slot.
      foreach (FileInfo info in jobs) {
         if (info.Execute) {
            info.ExitCode=-1; // ProcessBusy;
            ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessFile),info);
         }
      }
      if (numberJobs==0) BeginInvoke(new Genbatch.BarDelegate(UpdateBar)); // No job to run: finish at once
   }

	private void FormInitialize() {
		//
      // Initialize dimensions of all controls
      //
      int fieldHeight=23;
      this.Text = title;
      this.Icon = Resources.Jalririo;
      if (flashProgressBar) {
         progressBar = new ProgressBar();
      } else {
         //
         // Custom progress bar
         //
         progressBar = new NonFlashingProgressBar();
            int red=colorProgressBar.R,
                green=colorProgressBar.G,
                blue=colorProgressBar.B;
            // Each channel is darkened and clamped at 0. For the colour (0,255,0), ForeColor
            // becomes (0,210,0) and Tag holds (0,175,0) as an ARGB int.
            int hi=45,lo=80;
            progressBar.BackColor = colorProgressBar;
            progressBar.ForeColor = Color.FromArgb(Math.Max(0,red-hi),
                                                    Math.Max(0,green-hi),
                                                    Math.Max(0,blue-hi));
            Color colorback = Color.FromArgb(Math.Max(0,red-lo),Math.Max(0,green-lo),Math.Max(0,blue-lo));
            progressBar.Tag = colorback.ToArgb();
         }
      progressBar.Location = new System.Drawing.Point(14,9);
      progressBar.Size = new System.Drawing.Size(202,fieldHeight);
      progressBar.Minimum=0;
      progressBar.Maximum=numberJobs;
      this.Controls.Add(progressBar);
      progressBar.Click+=new System.EventHandler(progressBar_Click);
      progressBar.Value=0;
      
      //
      // Combobox with the number of threads <= number of proceesors
      //
      int numberProcessors=System.Environment.ProcessorCount;
      // Item index plus startNprocessors equals the thread count. With startNprocessors 0, the
      // entry "0" means pause.
      for (int count=startNprocessors; count<=numberProcessors; count++) {
         comboBoxThreads.Items.Add(count.ToString());
      }
      comboBoxThreads.SelectedIndex=threadMaximum-startNprocessors;

		//
		// Layout
		//
      Control[] labels={labelStartTime,labelElapsed,labelIndex,labelMean,labelRemaining,labelNumberProcessors};
      Control[] values={xlabelStartTime,xlabelElapsed,xlabelIndex,xlabelMean,xlabelRemaining,comboBoxThreads};
      // 9 + 23 + 23 - 10 = 45, so the message sits at 45 and the rows follow 23 px apart from 68.
      int initialTop=progressBar.Top+progressBar.Height+fieldHeight-10;
      labelMessage.Top=initialTop;
      int top=initialTop;
      foreach (Control control in labels) {
         top+=fieldHeight;
			control.Top=top;
		}
      top=initialTop;
      foreach (Control control in values) {
         top+=fieldHeight;
			control.Top=top;
		}
		// Raised 3 px so the combo text lines up with its label.
		top-=3;
      comboBoxThreads.Top=top;

		// (45 - 23) / 2 = 11, which centres the bar above the message row.
		int topOffset=(labelMessage.Top-progressBar.Height)/2;

		//
		// Resize back and forth
		//
		progressBar.Top=topOffset;

		fullFormHeight=comboBoxThreads.Top+comboBoxThreads.Height+topOffset+32;
		this.Height=fullFormHeight;

		//
		// Message field
		//
		if (message=="") {
         labelMessage.Visible=false;
         int adjustment=labelElapsed.Top-labelStartTime.Top;
		   foreach (Control control in labels) {
  		      control.Top-=adjustment;
    		  if (control.Name=="labelIndex") {
		         labelWarning.Top=control.Top-fieldHeight/2;
		         labelFault.Top=control.Top+fieldHeight/2;
		      }
			}
		   foreach (Control control in values) {
  		      control.Top-=adjustment;
		   }
         this.Height-=adjustment;
	   } else {
		   labelMessage.Text=message;
		}
      
      // Taken after the message adjustment, because the collapse and expand in progressBar_Click
      // restore this height.
      fullFormHeight=this.Height;

      labelWarning.Visible=false;
      labelFault.Visible=false;
      tipWarning.SetToolTip(labelWarning,"Number of DaldeVo programs with a Warning.");
      tipWarning.Active=false;
      tipFault.SetToolTip(labelFault,"Number of DaldeVo programs with a Fault.");
      tipFault.Active=false;

		//
		// Set text in boxes
		//
      DateTime now=DateTime.Now;
      xlabelStartTime.Text=now.ToString("HH:mm:ss") + "    " + now.ToString("dd-MM-yyyy"); 
		xlabelElapsed.Text="-";
      xlabelIndex.Text = 0 + "  (" + numberJobs + ")" ;
		xlabelRemaining.Text="-";
		xlabelMean.Text="-";

		//
		// Set content and location
		//
      base.Show();

      Utils.verticalPosition vpos;
      // Two characters: vertical T/C/otherwise bottom, then horizontal L/C/otherwise right.
      // Substring throws on a string shorter than two characters.
      if (formPosition.Substring(0,1)=="T") {
         vpos=Utils.verticalPosition.Top;
      } else if (formPosition.Substring(0,1)=="C") {
         vpos=Utils.verticalPosition.Center;
      } else {
         vpos=Utils.verticalPosition.Bottom;
      }
      Utils.horizontalPosition hpos;
      if (formPosition.Substring(1,1)=="L") {
         hpos=Utils.horizontalPosition.Left;
      } else if (formPosition.Substring(1,1)=="C") {
         hpos=Utils.horizontalPosition.Center;
      } else {
         hpos=Utils.horizontalPosition.Right;
      }
      Utils.positionForm(this, hpos,vpos);

      this.ActiveControl=null;
	}

	/// <summary>
	/// A setting of 0 pauses the run. Running jobs finish, no new job starts, and the poll interval
	/// drops to 500 ms until a non-zero setting restores it.
	/// </summary>
	private void comboBoxThreads_SelectedIndexChanged(object sender, EventArgs e) {
		localThreadMaximum=Convert.ToInt16(comboBoxThreads.SelectedIndex)+startNprocessors;
		if (localThreadMaximum==0) {
          saveSleepMilliSeconds=sleepMilliSeconds;
          sleepMilliSeconds=500;
        } else {
          sleepMilliSeconds=saveSleepMilliSeconds;
        }
      showTitle();
	}

   /// <summary>
   /// Runs on a pool thread. A slot is taken under the lock. Waiting workers copy the combo box
   /// setting into threadMaximum, so a change takes effect on the next poll.
   /// </summary>
   private void ProcessFile(Object argument) {
      // Do the following loop until allowed to run
      while (true) {
         lock (countLock) {
            if (threadCount < threadMaximum) {
               threadCount++;
               break;
            }
         }
         if (localThreadMaximum!=threadMaximum) {
            threadMaximum=localThreadMaximum;
         }
         Thread.Sleep(sleepMilliSeconds);
      }

      FileInfo info=(FileInfo) argument;

      // Set up the process to run
      try {
         ProcessStartInfo start = new ProcessStartInfo();
         start.FileName=exeFilename;
         start.Arguments=info.Argument;
         start.WorkingDirectory=directory;
         start.CreateNoWindow=true;
         start.UseShellExecute=false;
         start.WindowStyle=ProcessWindowStyle.Hidden;

         // Start the child process if possible
   
         info.StartTime=DateTime.Now;
         // Records the concurrency, so the elapsed time is counted in the timing bucket for that
         // thread setting.
         info.nThreadsWhenStarted=threadMaximum;
      
         using (Process process = Process.Start(start)) {
            info.ProcessId=process.Id;
            process.WaitForExit();
            int interExit=process.ExitCode;
            if (isGenBatch) {
               // FormClosing sets TryingToKill before killing, so a killed run reports -1 rather
               // than its exit code.
               if (info.TryingToKill) {
                 info.ExitCode=-1; // Stopped by user
               } else {
                 if (interExit==0) {
                    info.ExitCode=1; // Successful
                 } else if (interExit==1) {
                    info.ExitCode=2; // Successful, with Warning
                 } else if (interExit==2) {
                    info.ExitCode=-2; // Fault in program
                 } else if  (interExit==3) {
                    info.ExitCode=-3; // Error in Genbatch.exe
                 } else {
                    info.ExitCode=-4; // Unknown error in Genbatch.exe
                 }
               }
            } else {
               info.ExitCode=interExit;
            }
         }
      } catch {
         if (isGenBatch) {
            info.ExitCode=-5; // Genbatch exited abnormally
         } else {
            info.ExitCode=-9999;			
         }
      }
      info.EndTime=DateTime.Now;

      // Deliver the exit code
      lock (countLock) {
         TimingNfinished[info.nThreadsWhenStarted]++;
         TimingSumTimeTicks[info.nThreadsWhenStarted]+=(info.EndTime-info.StartTime).Ticks;
         totalRunTime+=info.EndTime-info.StartTime;
         threadCount--;
         threadFinished++;
         if (info.ExitCode==2) threadWarning++;
         if (info.ExitCode<0) threadFault++;
      }
      // Invoke throws once the form's handle is gone while closing; the worker then ends without
      // updating the display.
      try {
         Invoke(new Genbatch.BarDelegate(UpdateBar));
      } catch {
      }
   }

   /// <summary>
   /// Runs on the UI thread.
   /// </summary>
   private void UpdateBar() {
         progressBar.Value=threadFinished;
         if (OSisWindows7orBeyond) {
             Windows7.DesktopIntegration.WindowsForms.WindowsFormsExtensions.SetTaskbarProgress(progressBar);
         }
         xlabelIndex.Text=threadFinished.ToString() + " (" + numberJobs + ")";
         if (threadWarning>0) {
            labelWarning.Visible=true;
            tipWarning.Active=true;
            // The counter labels are 28 px wide, so counts above 99 show as ">99".
            if (threadWarning>99) {
               labelWarning.Text=">99";
            } else {
               labelWarning.Text=threadWarning.ToString();
            }
         }
         if (threadFault>0) {
            labelFault.Visible=true;
            tipFault.Active=true;
            if (threadFault>99) {
               labelFault.Text=">99";
            } else {
               labelFault.Text=threadFault.ToString();
            }
         }
         
         xlabelElapsed.Text=showTimeSpan(DateTime.Now-startTime);
         showTitle();

         if (threadFinished==numberJobs) {
            PostProcessing();
         }
   }

   private void PostProcessing() {
      if (postProcessed) return; // Once only: the last two jobs may end together
      postProcessed=true;
      xlabelRemaining.Text="Postprocessing ...";
      this.Refresh();

      String runtimeAv="-";
      String elapsedtimeAv="-";
      // The mean elapsed time is the total job time over finished jobs. The run time divides this
      // by the mean thread setting. For example, four 10-minute jobs, two started at 4 threads and
      // two at 2, give a mean setting of 3 and a run time of 00:03:20.
      if (threadFinished>0) {
         double average=totalRunTime.Ticks/(double) (threadFinished);
         elapsedtimeAv=showTimeSpan(TimeSpan.FromTicks(Convert.ToInt64(average)));
         // Adjust total average for actual number of processor while running
         int uplim=TimingNfinished.GetUpperBound(0);
         double sumTotal=0;
         for (int i=1; i<=uplim; i++) {
            sumTotal=sumTotal+i*TimingNfinished[i];
         }
         sumTotal=sumTotal/threadFinished;
         average=average/sumTotal;
         runtimeAv=showTimeSpan(TimeSpan.FromTicks(Convert.ToInt64(average)));
      }

      // "0" disables collection. Otherwise there are three '|' fields. The last character of the
      // first field and the first character of the third are dropped, and the third field is
      // placed under workdirectory.
      if (collectResults!="0") {
         char[] seq={'|'};
         string[] parameters=collectResults.Split(seq);
         string fileproject=parameters[0].Substring(0, parameters[0].Length-1);
         string fileoutput=Utils.readString(parameters[1]);
         string filebacking=workdirectory + "\\" + parameters[2].Substring(1);
         string fileinput4="Coutput.dat";

         // Each header line ends in " :" and the job list ends with a line ":". The line order is
         // the input format read by the collecting run.
         StreamWriter writer=new StreamWriter(fileinput4);
         writer.WriteLine(testfile + " :");
         writer.WriteLine(testexit + " :");
         writer.WriteLine("'" + workdirectory + "\\" + daldevoProgram + "' :");
         writer.WriteLine("'" + workdirectory + "\\" + daldevoBstFile + "' :");
         writer.WriteLine("'" + workdirectory + "\\" + daldevoOutFile + "' :");
         writer.WriteLine(daldevoBatchProgram + " :");
         writer.WriteLine("'" + fileproject + "' :");
         writer.WriteLine("'" + fileoutput + "' :");
         writer.WriteLine(deleteFiles + " :");
         writer.WriteLine(backExtension + " :");
         writer.WriteLine(outExtension + " :");
         writer.WriteLine("'" + elapsedtimeAv + "' :");
         writer.WriteLine("'" + runtimeAv + "' :");
         writer.WriteLine(jobs.Count + " :");
         writer.WriteLine(numberJobs + " :");
         writer.WriteLine(outWidth + " :");

		   foreach (FileInfo info in jobs) {
    	      if (info.Execute) {
                  string line="'" + info.Filename + "'";
                  line=line + " " + info.ExitCode;
                  line=line + " '" + info.StartTime.ToString("yyyy-MM-dd") + ".." + info.StartTime.ToString("HH:mm:ss") + "'";
                  line=line + " '" + info.EndTime.ToString("yyyy-MM-dd") + ".." + info.EndTime.ToString("HH:mm:ss") + "'";
                  line=line + " '" + showTimeSpan(info.EndTime-info.StartTime) +"'";
                  // Takes the text after `BS6="` and drops the last character. For
                  // `BS6="run1.bst"` at the end of the argument, this gives run1.bst.
                  string name=info.Argument.Substring(info.Argument.IndexOf("BS6=")+5);
                  line=line + " '" + name.Substring(0, name.Length-1) +"'";
                  writer.WriteLine(line);
            }
         }
         writer.WriteLine(":");
         writer.Close();
         System.Threading.Thread.Sleep(500);
         ProcessStartInfo start=new ProcessStartInfo();
         start.FileName=exeFilename;
         start.Arguments=
                        "IN=\"" + fileproject + "\"/200, OUT=\"" + fileoutput + "\"/" + outWidth + 
                        ", IN4=" + fileinput4 + "/200, BS6=\"" + filebacking + "\"";
         start.WorkingDirectory=directory;
         start.CreateNoWindow=true;
         start.UseShellExecute=false;
         start.WindowStyle=ProcessWindowStyle.Hidden;
         bool collected=false;
         try {

            // Start the child process if possible
            using (Process process = Process.Start(start)) {
               process.WaitForExit();
               collected=process.ExitCode==0 || process.ExitCode==1; // Successful, with or without warnings
            }
         } catch {
         }
         if (collected) { // Keep the files of a failed collect step
            File.Delete(fileproject);
            File.Delete(fileoutput);
         }
      } else {
         // The report is written to daldevoOutFile in the job directory and lists every job,
         // including skipped ones.
         StreamWriter writer=new StreamWriter(daldevoOutFile);
 
         string meanRunTime = "Mean run time:     None";
         string meanElapsedTime = "Mean elapsed time: None";
         if (threadFinished>0) {
            meanRunTime=meanRunTime.Replace("None",runtimeAv);
            meanElapsedTime=meanElapsedTime.Replace("None",elapsedtimeAv);
         }
         writer.WriteLine(meanElapsedTime);
         writer.WriteLine(meanRunTime);
         writer.WriteLine("\n");
         writer.WriteLine("Exit   Explanation");
         writer.WriteLine("----------------------------------------");
         writer.WriteLine("   1   Successful");
         writer.WriteLine("   2   Successful with DaldeVo warnings");
         writer.WriteLine("  -1   FAULT: Stopped by user");
         writer.WriteLine("  -2   FAULT: DaldeVo Fault in program");
         writer.WriteLine("  -3   FAULT: GenBatch.exe error");
         writer.WriteLine("  -4   FAULT: Unknown GenBatch.exe error");
         writer.WriteLine("  -5   FAULT: C# program error");
         writer.WriteLine("\n");

         // Column widths grow to the longest file name (at least 8) and the longest elapsed text
         // (at least 12), plus 2.
         int fileNameWidth=8;
         int elapsedWidth=12;
         foreach (FileInfo info in jobs) {
            fileNameWidth=Math.Max(fileNameWidth,info.Filename.Length);
            elapsedWidth=Math.Max(elapsedWidth,showTimeSpan(info.EndTime-info.StartTime).Length);
         }
         elapsedWidth=elapsedWidth+2;

         int exitWidth=4;
         int timeWidth=24;

         string outString=
            "Exit".PadLeft(exitWidth,' ') + "   " + "FileName".PadRight(fileNameWidth,' ') +
                "StartTime".PadLeft(timeWidth+3,' ') +
                           "EndTime".PadLeft(timeWidth,' ') + 
                           "ElapsedTime".PadLeft(elapsedWidth,' ');
         writer.WriteLine(outString);
         writer.WriteLine("-".PadLeft(outString.Length,'-'));

         DateTime dateempty=DateTime.MinValue;
         bool nonempty;
         foreach (FileInfo info in jobs) {
            nonempty=true;
            outString=info.ExitCode.ToString().PadLeft(exitWidth,' ') + "   "
            + info.Filename.PadRight(fileNameWidth,' ');

            string field;
            // A time equal to DateTime.MinValue prints as "-", and so does its elapsed time.
            if (info.StartTime!=dateempty) {
               field=info.StartTime.ToString("yyyy-MM-dd") + ".." + info.StartTime.ToString("HH:mm:ss");
            } else {
               nonempty=false;
               field="-";
            }
            outString=outString + field.PadLeft(timeWidth,' ');

            if (info.EndTime!=dateempty) {
               field=info.EndTime.ToString("yyyy-MM-dd") + ".." + info.EndTime.ToString("HH:mm:ss");
            } else {
               nonempty=false;
               field="-";
            }
            outString=outString + field.PadLeft(timeWidth,' ');

            if (nonempty) {
               field=showTimeSpan(info.EndTime-info.StartTime);
            } else {
               field="-";
            }
            outString=outString + field.PadLeft(elapsedWidth,' ');

            writer.WriteLine(outString);
         }
         writer.Close();
      }
      xlabelRemaining.Text="Done";
      if (exitWhenCompleted) {
         this.Close();
      } else {
         WindowState=FormWindowState.Normal;
      }
   }

   /// <summary>
   /// A close after all jobs are done, including the one PostProcessing makes, skips the kill step.
   /// An earlier close stops new starts, kills children whose ID matches a job, and writes the
   /// results without closing again. The close itself is not cancelled.
   /// </summary>
   private void Genbatch_FormClosing(object sender, FormClosingEventArgs e) {  
      if (threadFinished==numberJobs) {
         // Skip, normal ending
      } else { // Must be killed
         // Both values are set, so workers already waiting see 0 at their next check and never
         // start.
         localThreadMaximum=0; // Start no waiting job
         threadMaximum=0;
         string procName=Path.GetFileNameWithoutExtension(exeFilename);
         try {
         Process[] processes = Process.GetProcessesByName(procName);
         foreach (Process process in processes) {
            foreach (FileInfo info in jobs) {
               if (process.Id == info.ProcessId) {
                  info.TryingToKill=true;
                  try {
                     process.Kill();
                  } catch (Exception) {
                  }
                  info.ExitCode=-1;
                  break;
               }
            }
         }
         } catch {

         }
         exitWhenCompleted=false;
         PostProcessing();
      }
   }

	private void buttonMinimize_Click(object sender, EventArgs e) {
		lastFormLocation.Y  = Top;
		lastFormLocation.X = Left;
		WindowState=FormWindowState.Minimized;
		showTitle();
		this.ActiveControl=null;
	}
	
	private void Genbatch_Activated (object sender, EventArgs e) {
		WindowState=FormWindowState.Normal;
		showTitle();	
		this.ActiveControl=null;
	}

	/// <summary>
	/// Toggles between the bar alone and the full form. The collapsed height is 2 × 11 + 23 + 33 =
	/// 78. In the lower half of the screen, Top shifts by the height change so the bottom edge
	/// stays put.
	/// </summary>
	private void progressBar_Click(Object sender, System.EventArgs e) {
		Screen currentScreen = Screen.FromPoint(Location);
		int topOffset=(labelMessage.Top-progressBar.Height)/2;
		int value=2*topOffset+progressBar.Height+33;
		if (windowState==0) {
			windowState=1;
			lastFormLocation.Y  = Top;
			lastFormLocation.X = Left;
			if (lastFormLocation.Y + fullFormHeight/2> currentScreen.WorkingArea.Top + currentScreen.WorkingArea.Height/2) {
				lastFormLocation.Y = lastFormLocation.Y + (fullFormHeight - value);				
			}				
			Height=value;
		} else  if (windowState==1) {
			windowState=0;
			if (lastFormLocation.Y + fullFormHeight/2> currentScreen.WorkingArea.Top + currentScreen.WorkingArea.Height/2) {
				lastFormLocation.Y = lastFormLocation.Y - (fullFormHeight - value);				
			}				
			Height=fullFormHeight;
			Left=lastFormLocation.X;
		}
		Top=lastFormLocation.Y;
		// Keeps the cursor over the bar after the move, so a second click toggles back.
		MoveCursorToProgressBar();
		showTitle();
		this.ActiveControl=null;
	}
  
	private void MoveCursorToProgressBar() {
			int X = lastFormLocation.X + progressBar.Left + progressBar.Width / 2;
			int Y = lastFormLocation.Y + progressBar.Top + progressBar.Height / 2 + 30;
			Cursor.Position=new Point(X,Y);		
	}
	
	/// <summary>
	/// state is 0 for full, 1 for collapsed and 2 for minimized. Outside state 0, the window text
	/// carries the status instead of only the title.
	/// </summary>
	private void showTitle() {
      int state=windowState;
      if (WindowState==FormWindowState.Minimized)  state=2;
      if (threadFinished==numberJobs) {
         xlabelRemaining.ForeColor=Color.Red;
         xlabelRemaining.BackColor=Color.Yellow;
         xlabelRemaining.Font=new Font(labelRemaining.Font.FontFamily,9,FontStyle.Bold);
         xlabelRemaining.Top=labelRemaining.Top-3;
         xlabelRemaining.Text="Done";
         if (state==0) {
            Text=title;
         } else {
            Text="Done " + title;
         }
      } else {
         if (localThreadMaximum==0) {
            xlabelRemaining.ForeColor=Color.Red;
            xlabelRemaining.BackColor=Color.Yellow;
            xlabelRemaining.Font=new Font(labelRemaining.Font.FontFamily,9,FontStyle.Bold);
            xlabelRemaining.Top=labelRemaining.Top-3;
            if (threadCount>0) {
              xlabelRemaining.Text="Waiting to Pause";
            } else {
              xlabelRemaining.Text="Pausing";
            }
         } else {
            xlabelRemaining.ForeColor=labelRemaining.ForeColor;
            xlabelRemaining.BackColor=labelRemaining.BackColor;
            xlabelRemaining.Font=new Font(labelRemaining.Font.FontFamily,labelRemaining.Font.Size,labelRemaining.Font.Style);
            xlabelRemaining.Top=labelRemaining.Top;
            this.showTiming();
         }
         if (state==0) {
            Text=title;
         } else {
            if (localThreadMaximum==0) {
              if (threadCount>0) {
                xlabelRemaining.Text="Waiting to Pause";
              } else {
                xlabelRemaining.Text="Pausing " + title;
              }
              this.Text=xlabelRemaining.Text;
            } else {
              this.Text=title;
            }
         }
      }
   }
   /// <summary>
   /// Remaining time is the mean job time at the current setting × jobs left / threads. For
   /// example, 8 jobs totalling 80 minutes, 12 jobs left and 4 threads give 00:30:00.
   /// </summary>
   private void showTiming() {
      int localthreadmax=localThreadMaximum;
      if (localthreadmax==0) {
      } else if (threadFinished==0) {
         xlabelRemaining.Text="-";
      } else {
         int ii=0;
         if (TimingNfinished[localthreadmax]>0) {
            ii=localthreadmax;
         } else {
            // With no finished job at the current setting, the nearest setting with data is used.
            // Because of the strict comparison while scanning downward, a tie goes to the higher
            // setting.
            int uplim=TimingNfinished.GetUpperBound(0);
            int diff=int.MaxValue;
            for (int i=uplim; i>0; i--) {
                  if (TimingNfinished[i]>0) {
                  if (Math.Abs(localthreadmax-i)<diff) {
                        ii=i;
                        diff=Math.Abs(localthreadmax-i);
                     }
                  }
            }
         }
         double average=TimingSumTimeTicks[ii]*(numberJobs-threadFinished)/(double) TimingNfinished[ii];
         average=average/localthreadmax;
         xlabelRemaining.Text=showTimeSpan(TimeSpan.FromTicks(Convert.ToInt64(average)));
      
         if (ii==localthreadmax) {
            average=TimingSumTimeTicks[ii]/(double) TimingNfinished[ii];
         } else {
            average=totalRunTime.Ticks/(double) (threadFinished);
         }
         xlabelMean.Text=showTimeSpan(TimeSpan.FromTicks(Convert.ToInt64(average)));
         
      }
   }

   private string showTimeSpan(TimeSpan span) {
      // Math.Round rounds halves to even, so 58.5 s shows as 00:00:58. From one day on, the days
      // are appended: 26 hours gives "02:00:00    1 day".
      span=TimeSpan.FromSeconds(Math.Round(span.TotalSeconds)); // 59.5 seconds and more carry to the minute
      Int32 seconds=span.Seconds;
      if (span.Days==0) {
         return String.Format("{0:00}:{1:00}:{2:00}",span.Hours,span.Minutes,seconds);
      } else if (span.Days==1) {    
         return String.Format("{0:00}:{1:00}:{2:00}    {3} day",span.Hours,span.Minutes,seconds,span.Days);    
      } else {
         return String.Format("{0:00}:{1:00}:{2:00}    {3} days",span.Hours,span.Minutes,seconds,span.Days);    
      }
   }

   private void Genbatch_Click(object sender, EventArgs e)
   {
      // A click refreshes the elapsed time between job completions.
      xlabelElapsed.Text=showTimeSpan(DateTime.Now-startTime);
      // Hide cursor 
      this.ActiveControl=null;
   }
}
}
