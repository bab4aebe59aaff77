/*
 * Checks attached monitors for a firmware update and flashes it over USB. The constructor runs in
 * a fixed order: it stops if another copy is running, clears the log, runs a bundled installer and
 * waits for it, and collects hub handles through VIA_HUB. It then loads the Upd.xml profile, reads
 * each monitor's model name and firmware version, and compares them with the profile to pick the
 * screen to show. The checks store the chosen target in shared fields (handles, firmware file, id,
 * type, flag values). YES_Click hands those fields to a BackgroundWorker whose DoWork flashes the
 * target, while a DispatcherTimer shows elapsed time and AfterWork turns the returned status code
 * into a message and a log line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text;
using System.Threading;
using System.ComponentModel;
using System.Linq;

using System.Xml;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
/// 
namespace UpdFW_MTK
{

    public partial class MainWindow : Window
    {
        #region variables

        /// <summary>
        /// Used by YES_Click to clear the system-menu bit from the window style, which takes the
        /// title-bar menu and close box away while flashing runs.
        /// </summary>
        const int GWL_STYLE = -16;
        const int WS_SYSMENU = 0x80000;
        /// <summary>
        /// Folder of the running assembly, ending in a backslash. The log, profile, installer and
        /// firmware paths are all built by appending a file name to it.
        /// </summary>
        static public string CurrentPath; 
        
        /// <summary>
        /// Flags for SetThreadExecutionState. ES_CONTINUOUS together with other flags keeps those
        /// requests in force until changed; ES_CONTINUOUS alone clears them.
        /// </summary>
        public enum EXECUTION_STATE : uint
        {
            ES_AWAYMODE_REQUIRED = 0x00000040,
            ES_CONTINUOUS = 0x80000000,
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_SYSTEM_REQUIRED = 0x00000001
        }

        /// <summary>
        /// Tells Windows whether the system and display must stay awake; used around the flash in
        /// YES_Click and AfterWork.
        /// </summary>
        [DllImportAttribute("kernel32.dll", EntryPoint = "SetThreadExecutionState", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

        /// <summary>
        /// GetWindowLong and SetWindowLong read and write the window style word selected by
        /// GWL_STYLE.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        
        /// <summary>
        /// One entry per hub handle found: VIA handles first, then MTK handles. The match checks
        /// walk this list in order, so the first suitable monitor in it is the one that gets
        /// flashed.
        /// </summary>
        public List<Monitor_Device> AllMonitor = new List<Monitor_Device>(); //Monitors                                                             

        /// <summary>
        /// Status code of the flash call, written by DoWork on the worker thread and read by
        /// AfterWork. AfterWork sets it to 6 when DoWork threw.
        /// </summary>
        private uint result;
        /// <summary>
        /// Set to 0 before a flash starts and to 1 when DoWork returns or AfterWork sees an error.
        /// timerISP_Tick stops the timer once it reads 1.
        /// </summary>
        private int ISP_finish = 0;
        /// <summary>
        /// Ticks since YES was pressed. It drives the progress bar value and the colour blink of
        /// the warning text; m and s are the minutes and seconds shown in flash_time.
        /// </summary>
        private int sec = 0;
        private int m, s;
        /// <summary>
        /// Handles found for the two product IDs scanned in the constructor: via_dev gets 0x8883
        /// and mtk_dev gets 0x8886.
        /// </summary>
        private List<IntPtr> via_dev = new List<IntPtr>(); //USB Handle 
        private List<IntPtr> mtk_dev = new List<IntPtr>(); //USB Handle 

        /// <summary>
        /// Result of the match check. 1 means a target was chosen, 2 means no monitor model is in
        /// the profile, 3 means known models but nothing newer. DoWork only flashes when it is 1.
        /// </summary>
        private int match_flag = 0;
        /// <summary>
        /// 0 sends the flash through VIA_NovaFlash with VIA_handle; 1 sends it through MTKFlash
        /// with MTK_handle.
        /// </summary>
        private int via_mtk_flag = 0;
        /// <summary>
        /// Entries read from the profile with every field kept as a string. A child element with
        /// empty text is stored as "-1".
        /// </summary>
        List<Update_Device> UpdateProfile = new List<Update_Device>(); //Update platform

        string Profile_Name = "Upd.xml";

        /// <summary>
        /// Replaced by a new timer on each YES click.
        /// </summary>
        private DispatcherTimer timerISP = new DispatcherTimer(); //ISP time   


        /// <summary>
        /// id and type of the matched profile entry, converted to int; both are passed to
        /// VIA_NovaFlash. An empty id or type was stored as "-1", so it becomes -1 here.
        /// </summary>
        int nova_ispflash = -1;
        int nova_flash_model = -1;
        /// <summary>
        /// Firmware file names relative to CurrentPath, taken from the matched entry's fw.
        /// mtk_model holds the matched MTK monitor's name and selects the flash size in DoWork.
        /// </summary>
        string mtk_fw = "";
        string mtk_model = "";
        string via_fw = "";
        /// <summary>
        /// Target handles stored by the match checks; a monitor found on the other hub kind has
        /// IntPtr.Zero in that slot.
        /// </summary>
        private IntPtr VIA_handle = IntPtr.Zero;
        private IntPtr MTK_handle = IntPtr.Zero;

        bool bResult;
        #endregion
        #region struct
        /// <summary>
        /// One profile entry. id, type and fw_ver are parsed only when the entry's model matches a
        /// monitor; a non-numeric value there throws inside the constructor's try and leads to the
        /// can't-find-device screen.
        /// </summary>
        public struct Update_Device
        {
            public string index;
            public string model_name;
            public string id;
            public string type;
            public string fw;
            public string exe;
            public string fw_ver;
        }

        /// <summary>
        /// A monitor handle with the model name and firmware version that GetModel reads from it.
        /// </summary>
        public struct Monitor_Device
        {
            public Monitor_Handle m_handle;
            public string Model_Name;
            public int Firmware_Ver;

        }
        /// <summary>
        /// index chooses the query in GetModel: 0 asks through VIA, 3 through MTK. Genesys is never
        /// set here and stays 0. GetModel copies the fields one by one into VIA_HUB's own handle
        /// struct.
        /// </summary>
        public struct Monitor_Handle
        {
            public int index;
            public IntPtr VIA;
            public IntPtr MTK;
            public int Realtek;
            public int Genesys;
        }


        #endregion
        /// <summary>
        /// All detection and the choice of screen happen here, before the window is shown; every
        /// exception inside the main try ends on the can't-find-device screen.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Only processes with the same name as this one count, so the second copy started
            // exits with code 1.
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                Environment.Exit(1);
            }

            // Cutting after the last backslash keeps the separator; for example "D:\app\UpdFW.exe"
            // becomes "D:\app\".
            CurrentPath = Assembly.GetExecutingAssembly().Location;//取得程式routeaddress
            int n = CurrentPath.LastIndexOf(@"\");
            CurrentPath = CurrentPath.Substring(0, n + 1);

            // The old log is removed so this run's log holds only its own lines; WriteLog then
            // appends to a new file. A delete failure is only written to the console.
            if (File.Exists(string.Format(@"{0}\{1}", CurrentPath, "ISPLog.txt")))
            {
                try
                {
                    File.Delete(string.Format(@"{0}\{1}", CurrentPath, "ISPLog.txt"));
                }
                catch (IOException e)
                {
                    Console.WriteLine(e.Message);
                }
            }

            int launchResult = 0;

            // Runs the bundled installer with silent switches. The constructor blocks until that
            // process exits, so the scan below only starts after it.
            bResult = LaunchAndWait(CurrentPath + "VLIV07.exe", "/SP /VERYSILENT", ref launchResult);

            try
            {
                // Errors from this call are ignored and the scan still runs.
                VIA_HUB.VIA_find_Device();
            }
            catch
            {
            }
            #region Get MTK/VIA usb path
            // Both lists are replaced with fresh lists. If the native call throws, a list keeps
            // its earlier value and no device is added for that hub.
            try
            {
                via_dev.Clear();
                mtk_dev = GET_VIA_USB_Device(0x2109, 0x8886);
                via_dev = GET_VIA_USB_Device(0x2109, 0x8883);
            }
            catch
            {
            }
            #endregion

            // The profile must be loaded before Check_Match_VIA or Check_Match_MTK runs.
            // LoadProfileXML handles its own errors, so a broken profile leaves UpdateProfile
            // empty or partly filled.
            LoadProfileXML();
            try
            {
                // When the hub library fails to start, no monitor is read and the
                // can't-find-device screen is shown.
                if (VIA_HUB.DLL_init())
                {

                    AllMonitor.Clear();

                    //VIA GET MODEL NAME OK
                    for (int i = 0; i < via_dev.Count; i++)
                    {
                        // index 0 makes GetModel use the VIA query; Realtek is set to -1 for every
                        // monitor.
                        Monitor_Handle tmp_dev = new Monitor_Handle();
                        tmp_dev.index = 0;
                        tmp_dev.Realtek = -1;
                        tmp_dev.VIA = via_dev[i];
                        tmp_dev.MTK = IntPtr.Zero;

                        Monitor_Device dev = new Monitor_Device();
                        dev.m_handle = tmp_dev;
                        // dev is passed by ref, so the Firmware_Ver that GetModel writes lands in
                        // dev before Add copies the struct into AllMonitor. The name is both
                        // written through the ref and returned.
                        dev.Model_Name = GetModel(tmp_dev, ref dev);

                        AllMonitor.Add(dev);
                    }
                    #region MTK
                    for (int i = 0; i < mtk_dev.Count; i++)
                    {
                        Monitor_Handle tmp_dev = new Monitor_Handle();
                        // index 3 makes GetModel use the MTK query, and only the MTK handle is
                        // filled.
                        tmp_dev.index = 3;
                        tmp_dev.Realtek = -1;
                        tmp_dev.MTK = mtk_dev[i];
                        tmp_dev.VIA = IntPtr.Zero;
                        Monitor_Device dev = new Monitor_Device();
                        dev.m_handle = tmp_dev;
                        dev.Model_Name = GetModel(tmp_dev, ref dev);
                        AllMonitor.Add(dev);

                    }
                    #endregion

                    // dev_count is the total number of handles found across both hubs; zero leads to
                    // the no-monitor screen.
                    int dev_count = via_dev.Count + mtk_dev.Count;
                    
                    
                    // A monitor still counts here even if GetModel never read a valid name; such a
                    // monitor just matches no profile entry.
                    if (dev_count <= 0)
                    {
                        #region No Monitor

                        NOT_BK.Visibility = Visibility.Visible;
                        cant_u1.Visibility = Visibility.Visible;
                        cant_u2.Visibility = Visibility.Visible;

                        warnning.Visibility = Visibility.Hidden;
                        progress_flash.Visibility = Visibility.Hidden;
                        flash_time.Visibility = Visibility.Hidden;
                        progress_flash.Visibility = Visibility.Hidden;
                        YES.Visibility = Visibility.Hidden;
                        NO.Visibility = Visibility.Hidden;
                        OK.Visibility = Visibility.Visible;

                        WriteLog("ISPLog.txt", string.Format("{0} @ {1}", "Can't find monitor device.", DateTime.Now));

                        #endregion
                    }
                    else
                    {
                        #region Get Match
                        // The check of the hub kind present runs; with both kinds, both checks choose
                        // the same first target, and its MTK handle, set only for a monitor on the MTK
                        // path, picks the flashing path.
                        if (via_dev.Count == 0) //MTK
                        {
                            match_flag = Check_Match_MTK();
                            via_mtk_flag = 1;
                            
                        }
                        else if (mtk_dev.Count == 0)//VIA
                        {
                            match_flag = Check_Match_VIA();
                            via_mtk_flag = 0;
                            
                        }
                        else //VIA and MTK
                        {
                            match_flag = Check_Match_VIA();
                            Check_Match_MTK();
                            via_mtk_flag = (MTK_handle != IntPtr.Zero) ? 1 : 0;
                        }
                        #endregion

                    // No monitor name matched any profile model.
                    if (match_flag == 2)
                    {
                        #region device no compatible

                        NOT_BK.Visibility = Visibility.Visible;
                        dev_er_u2.Visibility = Visibility.Visible;

                        cant_u1.Visibility = Visibility.Hidden;
                        cant_u2.Visibility = Visibility.Hidden;
                        warnning.Visibility = Visibility.Hidden;
                        progress_flash.Visibility = Visibility.Hidden;
                        flash_time.Visibility = Visibility.Hidden;
                        progress_flash.Visibility = Visibility.Hidden;
                        YES.Visibility = Visibility.Hidden;
                        NO.Visibility = Visibility.Hidden;

                        OK.Visibility = Visibility.Visible;

                        WriteLog("ISPLog.txt", string.Format("{0} @ {1}", "devie no compatible.", DateTime.Now));
                        #endregion
                    }
                    else if (match_flag == 3)
                    {
                        #region firmware up to date

                        // Every matched model has a profile version equal to or lower than the
                        // monitor's, and the marker file checked in the match methods is absent.
                        NOT_BK.Visibility = Visibility.Visible;
                        VersionX.Visibility = Visibility.Visible;

                        warnning.Visibility = Visibility.Hidden;
                        progress_flash.Visibility = Visibility.Hidden;
                        flash_time.Visibility = Visibility.Hidden;
                        progress_flash.Visibility = Visibility.Hidden;
                        YES.Visibility = Visibility.Hidden;
                        NO.Visibility = Visibility.Hidden;
                        OK.Visibility = Visibility.Visible;
                        VersionX.Visibility = Visibility.Visible;


                        WriteLog("ISPLog.txt", string.Format("{0} @ {1}", "The current version is up to date.", DateTime.Now));

                        #endregion
                    }
                        else if (dev_count <= 0)
                        {
                            #region Can't find device
                            NOT_BK.Visibility = Visibility.Visible;
                            cant_u1.Visibility = Visibility.Visible;
                            cant_u2.Visibility = Visibility.Visible;

                            warnning.Visibility = Visibility.Hidden;
                            progress_flash.Visibility = Visibility.Hidden;
                            flash_time.Visibility = Visibility.Hidden;
                            progress_flash.Visibility = Visibility.Hidden;
                            YES.Visibility = Visibility.Hidden;
                            NO.Visibility = Visibility.Hidden;
                            OK.Visibility = Visibility.Visible;

                            WriteLog("ISPLog.txt", string.Format("{0} @ {1}", "Can't find monitor device.", DateTime.Now));

                            #endregion
                        }
                        else if (dev_count >= 1)
                        {
                            #region Update ?
                            // Reached when a target was chosen. The prompt stays open until YES
                            // starts the flash or NO closes the window.
                            Update_Q.Text = "Update firmware ?";

                            warnning.Visibility = Visibility.Hidden;
                            progress_flash.Visibility = Visibility.Hidden;
                            flash_time.Visibility = Visibility.Hidden;
                            progress_flash.Visibility = Visibility.Hidden;
                            YES.Visibility = Visibility.Visible;
                            NO.Visibility = Visibility.Visible;
                            OK.Visibility = Visibility.Hidden;

                            WriteLog("ISPLog.txt", string.Format("{0} @ {1}", Update_Q.Text, DateTime.Now));

                            #endregion

                        }

                    }
                }
                else
                {
                    #region Can't find device

                    // Shown when VIA_HUB.DLL_init returns false.
                    NOT_BK.Visibility = Visibility.Visible;
                    cant_u1.Visibility = Visibility.Visible;
                    cant_u2.Visibility = Visibility.Visible;

                    warnning.Visibility = Visibility.Hidden;
                    progress_flash.Visibility = Visibility.Hidden;
                    flash_time.Visibility = Visibility.Hidden;
                    progress_flash.Visibility = Visibility.Hidden;
                    YES.Visibility = Visibility.Hidden;
                    NO.Visibility = Visibility.Hidden;
                    OK.Visibility = Visibility.Visible;

                    WriteLog("ISPLog.txt", string.Format("{0} @ {1}", "Can't find monitor device.", DateTime.Now));

                    #endregion
                }

            }
            catch
            {
                #region Can't find device
                // Reached for any exception in detection or matching, such as a failed name read
                // or a profile version that can't be parsed. Both text lines of the screen go to
                // the log.
                NOT_BK.Visibility = Visibility.Visible;
                cant_u1.Visibility = Visibility.Visible;
                cant_u2.Visibility = Visibility.Visible;

                warnning.Visibility = Visibility.Hidden;
                progress_flash.Visibility = Visibility.Hidden;
                flash_time.Visibility = Visibility.Hidden;
                progress_flash.Visibility = Visibility.Hidden;
                YES.Visibility = Visibility.Hidden;
                NO.Visibility = Visibility.Hidden;
                OK.Visibility = Visibility.Visible;

                WriteLog("ISPLog.txt", string.Format("{0} @ {1}", cant_u1.Text, DateTime.Now));


                WriteLog("ISPLog.txt", string.Format("{0} @ {1}", cant_u2.Text, DateTime.Now));
                #endregion
            }

        }

        //Check MTK update FW
        public int Check_Match_MTK()
        {
            // Walks monitors in AllMonitor order and, for each, the profile entries in file order.
            // Example: for a monitor at version 12 with entries fw_ver "11" then "13", the first
            // entry only sets model_match and the second stores the target and returns 1. Model
            // names are compared with ==, so case and spacing must match exactly.
            int model_match = 0;
            int update_found = 0;

            for (int xx = 0; xx < AllMonitor.Count; xx++)
            {
                for (int i = 0; i < UpdateProfile.Count; i++)
                {
                    if (UpdateProfile[i].model_name == AllMonitor[xx].Model_Name)
                    {
                        // fw_ver is parsed only for an entry whose model matches, so a non-numeric
                        // fw_ver elsewhere in the profile does not stop the check.
                        int profile_ver = int.Parse(UpdateProfile[i].fw_ver);
                        model_match = 1;
                        
                        if (profile_ver > AllMonitor[xx].Firmware_Ver)
                        {
                            update_found = 1;
                            nova_ispflash = Convert.ToInt32(UpdateProfile[i].id);
                            nova_flash_model = Convert.ToInt32(UpdateProfile[i].type);
                            mtk_fw = UpdateProfile[i].fw;
                            mtk_model = AllMonitor[xx].Model_Name;

                            MTK_handle = AllMonitor[xx].m_handle.MTK;
                            return 1;
                        }

                        // If a file exists at this fixed path, the first entry whose model matches
                        // is taken even when its version is not newer.
                        if (File.Exists("C:\\_taylorisp.cx"))
                        {
                            update_found = 1;
                            nova_ispflash = Convert.ToInt32(UpdateProfile[i].id);
                            nova_flash_model = Convert.ToInt32(UpdateProfile[i].type);
                            mtk_fw = UpdateProfile[i].fw;
                            mtk_model = AllMonitor[xx].Model_Name;

                            MTK_handle = AllMonitor[xx].m_handle.MTK;
                            return 1;
                        }
                    }
                }
            }

            // 2 when no model matched at all, 3 when models matched but nothing was newer.
            if (model_match == 0)
            {
                return 2;
            }
            if(update_found == 0)
            {
                return 3;
            }
            return 0;
        }

        //Check VIA update FW
        public int Check_Match_VIA()
        {
            // Same search as Check_Match_MTK, but the chosen entry fills via_fw and VIA_handle and
            // leaves mtk_model unchanged.
            int model_match = 0;
            int update_found = 0;
            for (int xx = 0; xx < AllMonitor.Count; xx++)
            {
                for (int i = 0; i < UpdateProfile.Count; i++)
                {
                    if (UpdateProfile[i].model_name == AllMonitor[xx].Model_Name)
                    {
                        int profile_ver = int.Parse(UpdateProfile[i].fw_ver);
                        model_match = 1;
                        
                        if (profile_ver > AllMonitor[xx].Firmware_Ver)
                        {
                            update_found = 1;
                            nova_ispflash = Convert.ToInt32(UpdateProfile[i].id);
                            nova_flash_model = Convert.ToInt32(UpdateProfile[i].type);
                            via_fw = UpdateProfile[i].fw;

                            VIA_handle = AllMonitor[xx].m_handle.VIA;
                            return 1;
                        }

                        if (File.Exists("C:\\_taylorisp.cx"))
                        {
                            update_found = 1;
                            nova_ispflash = Convert.ToInt32(UpdateProfile[i].id);
                            nova_flash_model = Convert.ToInt32(UpdateProfile[i].type);
                            via_fw = UpdateProfile[i].fw;

                            VIA_handle = AllMonitor[xx].m_handle.VIA;
                            return 1;
                        }
                    }
                }
            }

            if (model_match == 0)
            {
                return 2;
            }
            if (update_found == 0)
            {
                return 3;
            }

            return 0;
        }

        //Check usb device
        public static unsafe List<IntPtr> GET_VIA_USB_Device(ushort VID, ushort PID)
        {
            // The native call returns an array of handles ending with IntPtr.Zero; the loop copies
            // them until it reaches that zero. Example: [h1, h2, 0] gives a list of two handles.
            // Reading through the raw pointer needs an unsafe build.
            List<IntPtr> dev = new List<IntPtr>();
            IntPtr* tmp_ptr;


            int i = 0;
            tmp_ptr = VIA_HUB.Check_VIA_USB_Device(VID, PID);

            while (tmp_ptr[i] != IntPtr.Zero) //Connect VIA Handle
            {
                dev.Add(tmp_ptr[i]);
                i++;
            }
            return dev;
        }

        /// <summary>
        /// Starts Exe with strCmd through the shell and, when bWait is true, waits and writes the
        /// exit code to iRes. Exceptions from starting or waiting are swallowed, leaving iRes as it
        /// was and returning the value bResult held at that point.
        /// </summary>
        private static bool LaunchAndWait(string Exe, string strCmd, ref int iRes, bool bWait = true)
        {
            bool bResult = true;

            Process process = new Process();
            ProcessStartInfo oInfo = new ProcessStartInfo();

            oInfo.FileName = Exe;
            oInfo.Arguments = strCmd;
            if (strCmd != null)
            {
                oInfo.CreateNoWindow = true;
            }
            else
            {
                oInfo.CreateNoWindow = false;
            }
            oInfo.UseShellExecute = true;
            oInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo = oInfo;
            try
            {
                bResult = process.Start();
                if (bWait)
                {
                    process.WaitForExit();
                    iRes = process.ExitCode;
                }
            }
            catch (Exception)
            {
            }
            // Close frees this Process object's resources; it does not stop the started program.
            process.Close();

            return bResult;

        }

        //Get Monitor Name
        public string GetModel(Monitor_Handle hh, ref Monitor_Device a_mon)
        {
            // Raw name bytes written by the native query; 50 bytes are cleared before each retry.
            byte[] tmpName = new byte[50];
            string temp_string = "";

            VIA_HUB.Monitor_Handle Temp = new VIA_HUB.Monitor_Handle();
            Temp.index = hh.index;
            Temp.MTK = hh.MTK;
            Temp.Realtek = hh.Realtek;
            Temp.Genesys = hh.Genesys;
            Temp.VIA = hh.VIA;


            // The name query follows this call after a 200 ms pause.
            VIA_HUB.SetDASHOFF(Temp);
            Thread.Sleep(200);

            if (Temp.index == 3)  //MTK
            {
                VIA_HUB.GetSocModel_MTK(Temp, tmpName);
            }

            if (Temp.index == 0) //VIA
            {                    //VIA Model Name
                VIA_HUB.GetSocModel_VIA(Temp, tmpName);
            }

            //check model name is ok...
            int j = 0;
            int okflag = 0;
            // The name is read once before the loop. Each failed check waits 2 s and reads again,
            // up to 20 checks, so one monitor can take about 40 s. When all checks fail, the last
            // bytes read are used anyway.
            for (int i = 0; okflag == 0 && i < 20; i++)
            {
                j = 0;
                // Counts the leading bytes in the printable range 32 to 127; the first byte
                // outside it ends the name.
                while (tmpName[j] >= 32 && tmpName[j] <= 127)
                {

                    j++;
                }

                // A name shorter than 3 or longer than 20 characters counts as not yet read; the
                // retry asks the same query as the first read.
                if (j < 3 || j > 20)//not find monitor
                {

                    Thread.Sleep(2000);

                    Array.Clear(tmpName, 0, 50);
                    if (Temp.index == 3)  //MTK
                    {
                        VIA_HUB.GetSocModel_MTK(Temp, tmpName);
                    }
                    if (Temp.index == 0) //VIA
                    {
                        VIA_HUB.GetSocModel_VIA(Temp, tmpName);
                    }

                }
                else
                {
                    okflag = 1;
                }
            }

            // The firmware version comes from this call's CurrentFirmwareVer and is what the match
            // checks compare with fw_ver.
            VIA_HUB.UI_Value ui_value = VIA_HUB.AssignValues5051(Temp);

            a_mon.Firmware_Ver = ui_value.CurrentFirmwareVer;

            //assign model name
            byte[] finalName = new byte[50];
            // Copies only the leading printable bytes. Example: "MO34WQC" followed by a 0 byte
            // gives k = 7 and the string "MO34WQC", with no terminator in it.
            int k = 0;
            while (tmpName[k] >= 32 && tmpName[k] <= 127)
            {

                finalName[k] = tmpName[k];
                k++;
            }
            finalName[k] = 0;

          
            temp_string = Encoding.ASCII.GetString(finalName, 0, k);
            a_mon.Model_Name = temp_string;
            return temp_string;//ENCODE TO ASCII
        }

        /// <summary>
        /// OK and NO both just close the window.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #region ISP 
        private void NO_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Runs on the worker thread and reads only fields set by the match check, not UI elements.
        /// If the flash call throws, ISP_finish is not set here and AfterWork handles the error.
        /// </summary>
        private void DoWork(object sender, DoWorkEventArgs e)
        {
            if (match_flag == 1)
            {
                if (via_mtk_flag == 0)
                {
                    result = (uint)VIA_HUB.VIA_NovaFlash(VIA_handle, CurrentPath + via_fw, nova_ispflash, nova_flash_model);
                }
                if (via_mtk_flag == 1)
                {
                    // These two models are flashed with a 0x300000 size, all other MTK models with
                    // 0x200000; the model is that of the target chosen by Check_Match_MTK.
                    if (mtk_model == "MO34WQC" || mtk_model == "MO34WQC2")
                    {
                        result = (uint)VIA_HUB.MTKFlash(MTK_handle, CurrentPath + mtk_fw, 0x300000);
                    }
                    else
                    {
                        result = (uint)VIA_HUB.MTKFlash(MTK_handle, CurrentPath + mtk_fw, 0x200000);
                    }
                }                    

            }
            ISP_finish = 1;
        }

        private void DuringWork(object sender, ProgressChangedEventArgs e)
        {

        }

        /// <summary>
        /// Runs after DoWork finishes. Because the worker was started from the UI thread, it can
        /// update controls directly. Since ISP_finish is 1 by this point, the timer is always
        /// stopped.
        /// </summary>
        private void AfterWork(object sender, RunWorkerCompletedEventArgs e)
        {
            // A flash call that throws ends the run as a failed update.
            if (e.Error != null)
            {
                ISP_finish = 1;
                result = 6;
            }

            if (ISP_finish == 1)
            {
                progress_flash.Visibility = Visibility.Hidden;
                flash_time.Visibility = Visibility.Hidden;
                timerISP.Stop();


            }

            // Passing ES_CONTINUOUS alone clears the stay-awake request made in YES_Click.
            SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS);

            Update_Q.Visibility = Visibility.Visible;

            warnning.Visibility = Visibility.Hidden;
            progress_flash.Visibility = Visibility.Hidden;
            flash_time.Visibility = Visibility.Hidden;
            progress_flash.Visibility = Visibility.Hidden;
            YES.Visibility = Visibility.Hidden;
            NO.Visibility = Visibility.Hidden;
            OK.Visibility = Visibility.Visible;

            // Codes 0 and 7 both mean success, and 1 and 99 both mean no device. Any other code
            // leaves the earlier prompt text and writes no log line.
            switch (result)
            {
                case 0:
                    Update_Q.Text = "Finish.";
                    WriteLog("ISPLog.txt", string.Format("{0} @ {1}", Update_Q.Text, DateTime.Now));
                    break;
                case 1:
                    Update_Q.Text = "Can't find device";
                    WriteLog("ISPLog.txt", string.Format("{0} @ {1}", Update_Q.Text, DateTime.Now));
                    break;
                case 2:
                    Update_Q.Text = "Open FW file error.";
                    WriteLog("ISPLog.txt", string.Format("{0} @ {1}", Update_Q.Text, DateTime.Now));
                    break;
                case 3:
                    Update_Q.Text = "Enter ISP fail.";
                    WriteLog("ISPLog.txt", string.Format("{0} @ {1}", Update_Q.Text, DateTime.Now));
                    break;
                case 4:
                    Update_Q.Text = "Chip erase fail.";
                    WriteLog("ISPLog.txt", string.Format("{0} @ {1}", Update_Q.Text, DateTime.Now));
                    break;
                case 5:
                    Update_Q.Text = "Set bank fail.";
                    WriteLog("ISPLog.txt", string.Format("{0} @ {1}", Update_Q.Text, DateTime.Now));
                    break;
                case 6:
                    Update_Q.Text = "FW update fail.";
                    WriteLog("ISPLog.txt", string.Format("{0} @ {1}", Update_Q.Text, DateTime.Now));
                    break;
                case 7:
                    Update_Q.Text = "Finish.";
                    WriteLog("ISPLog.txt", string.Format("{0} @ {1}", Update_Q.Text, DateTime.Now));
                    break;
                case 99:
                    Update_Q.Text = "Can't find device";
                    WriteLog("ISPLog.txt", string.Format("{0} @ {1}", Update_Q.Text, DateTime.Now));
                    break;
            }
        }

        /// <summary>
        /// Called once a second on the UI thread. The warning text is red on even seconds and black
        /// on odd ones.
        /// </summary>
        private void timerISP_Tick(object sender, EventArgs e)
        {
            sec++;

            if ((sec % 2) == 0)
            {
                warnning.Foreground = System.Windows.Media.Brushes.Red;
            }
            else
            {
                warnning.Foreground = System.Windows.Media.Brushes.Black;
            }

            progress_flash.Value = sec;

            // On the tick that sees the finish flag, the timer stops, but the clock text below is
            // still updated once more.
            if (ISP_finish == 1)
            {
                timerISP.Stop();
                progress_flash.Visibility = Visibility.Hidden;
                flash_time.Visibility = Visibility.Hidden;
                warnning.Visibility = Visibility.Hidden;

            }

            // s wraps from 59 to 0 and raises m, and m wraps after 59. Example: 75 ticks from 0 :
            // 00 shows "1 : 15".
            s++;

            if (s > 59)
            {
                s = 0;
                m++;
                if (m > 59)
                {
                    m = 0;
                }
            }

            flash_time.Text = m.ToString() + " : " + string.Format("{0:00}", s);
        }
        #region YES_Click
        /// <summary>
        /// Clears WS_SYSMENU from the window style so the window's system menu and close box are
        /// gone while flashing; nothing in this window sets the bit again.
        /// </summary>
        private void YES_Click(object sender, RoutedEventArgs e)
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & (~WS_SYSMENU));

            YES.Visibility = Visibility.Hidden;
            NO.Visibility = Visibility.Hidden;
            OK.Visibility = Visibility.Hidden;
            Update_Q.Visibility = Visibility.Hidden;


            // A new worker for each click, with DoWork, DuringWork and AfterWork wired in that
            // order.
            BackgroundWorker m_oWorker = new BackgroundWorker();
            m_oWorker.WorkerSupportsCancellation = true;
            m_oWorker.WorkerReportsProgress = true;
            m_oWorker.DoWork += new DoWorkEventHandler(DoWork);
            m_oWorker.ProgressChanged += new ProgressChangedEventHandler(DuringWork);
            m_oWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(AfterWork);

            // Cleared before the timer starts so that an earlier run's value can't stop the new
            // timer on its first tick.
            ISP_finish = 0;

            sec = 0;
            // A fresh timer is created for each run; m and s are not reset here, so the clock
            // continues from any earlier value.
            timerISP = new DispatcherTimer();
            timerISP.Interval = TimeSpan.FromMilliseconds(1000);
            timerISP.Tick += new EventHandler(timerISP_Tick);
            timerISP.Start();

            progress_flash.Visibility = Visibility.Visible;
            flash_time.Visibility = Visibility.Visible;
            warnning.Visibility = Visibility.Visible;


            // The system and display stay awake while flashing; AfterWork clears the request.
            SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_SYSTEM_REQUIRED | EXECUTION_STATE.ES_DISPLAY_REQUIRED);

            // Started last, after the timer and the stay-awake request, so both are in place
            // before flashing begins.
            m_oWorker.RunWorkerAsync();

        }
        #endregion
        #endregion
        #region XML_READ

        /// <summary>
        /// Builds one profile entry from the children of node, matching element names in lower
        /// case. Unknown children are ignored, a missing child leaves its field null, and a
        /// repeated child overwrites the earlier one. Empty text is replaced with "-1" in the
        /// loaded document only; the file is not saved. Every node passed in adds an entry, even
        /// one with no matching children.
        /// </summary>
        private void ReadProfileEntry(XmlNode node)
        {
            Update_Device profile = new Update_Device();

            // Display the list of child nodes, if any.
            foreach (XmlNode sub_node in node.ChildNodes)
            {
                switch (sub_node.Name.ToLower())
                {
                    case "index":
                        if (sub_node.InnerText == null || sub_node.InnerText == "")
                        {
                            sub_node.InnerText = "-1";
                        }
                        profile.index = sub_node.InnerText;
                        break;
                    case "model":
                        if (sub_node.InnerText == null || sub_node.InnerText == "")
                        {
                            sub_node.InnerText = "-1";
                        }
                        profile.model_name = sub_node.InnerText;
                        break;
                    case "id":
                        if (sub_node.InnerText == null || sub_node.InnerText == "")
                        {
                            sub_node.InnerText = "-1";
                        }
                        profile.id = sub_node.InnerText;
                        break;
                    case "type":
                        if (sub_node.InnerText == null || sub_node.InnerText == "")
                        {
                            sub_node.InnerText = "-1";
                        }
                        profile.type = sub_node.InnerText;
                        break;
                    case "fw":
                        if (sub_node.InnerText == null || sub_node.InnerText == "")
                        {
                            sub_node.InnerText = "-1";
                        }
                        profile.fw = sub_node.InnerText;
                        break;
                    case "fw_ver":
                        if (sub_node.InnerText == null || sub_node.InnerText == "")
                        {
                            sub_node.InnerText = "-1";
                        }
                        profile.fw_ver = sub_node.InnerText;
                        break;
                    case "exe":
                        if (sub_node.InnerText == null || sub_node.InnerText == "")
                        {
                            sub_node.InnerText = "-1";
                        }
                        profile.exe = sub_node.InnerText;
                        break;
                    default:
                        break;
                }
            }

            UpdateProfile.Add(profile);
        }

        /// <summary>
        /// Writes the node's type, name and attributes to the console, then reads each direct child
        /// of the node as one profile entry. Deeper levels are not walked.
        /// </summary>
        private void DisplayNodes(XmlNode node)
        {
            if (node.NodeType == XmlNodeType.Text)
            {
                Console.WriteLine("Type = [" + node.NodeType + "] Value = " + node.Value);
            }
            else
            {
                Console.WriteLine("Type = [" + node.NodeType + "] Name = " + node.Name);
            }

            // Display the list of attributes, if any.
            if (node.Attributes != null)
            {
                foreach (XmlAttribute attr in node.Attributes)
                {
                    Console.WriteLine("Attribute Name = " + attr.Name + "; Attribute Value = " + attr.Value);
                }
            }

            // Display the list of child nodes, if any.
            foreach (XmlNode sub_node in node.ChildNodes)
            {
                ReadProfileEntry(sub_node);
            }
        }

        /// <summary>
        /// Expects one root element whose direct children each hold elements such as model, fw_ver,
        /// id, type and fw; the names of the root and entry elements are not checked. With
        /// XmlResolver set to null, no external resources named in the file are fetched.
        /// </summary>
        public void LoadProfileXML()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(CurrentPath + Profile_Name);
                XmlNode startNode = doc.DocumentElement;
                DisplayNodes(startNode);
            }
            catch
            {
                // A missing profile is created with an empty body element, so the next start finds
                // no models and reports the device as not compatible; an existing profile that fails
                // to load is kept, and a folder that can't be written leaves the profile missing.
                if (!File.Exists(CurrentPath + Profile_Name))
                {
                    try
                    {
                        using (XmlWriter writer = XmlWriter.Create(CurrentPath + Profile_Name))
                        {
                            writer.WriteStartElement("body");
                            writer.WriteEndElement();

                            writer.Flush();
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Lets the user drag the window by pressing the left mouse button anywhere on it.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        #region WriteLog
        /// <summary>
        /// Appends one line to the named file under CurrentPath, and FileMode.Append creates the
        /// file if it is absent. It returns false on any exception, and every caller ignores the
        /// return value.
        /// </summary>
        public static bool WriteLog(string strFileName, string strMessage)
        {
            try
            {
                FileStream objFilestream = new FileStream(string.Format(@"{0}\{1}", CurrentPath, strFileName), FileMode.Append, FileAccess.Write);
                StreamWriter objStreamWriter = new StreamWriter(objFilestream);
                objStreamWriter.WriteLine(strMessage);
                objStreamWriter.Close();
                objFilestream.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

    }
}
