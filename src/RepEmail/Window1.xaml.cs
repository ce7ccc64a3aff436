/*
 * Lets the user pick a folder, then on a background thread finds the .eml files it can list
 * beneath it and sets each file's creation, last-access and last-write times from its first Date:
 * header. The select-folder handler resets the shared static state and starts the worker. The
 * worker fills the log, the error log and the counters, and holds tconResult at 1 while it runs. A
 * 10 ms dispatcher timer polls that flag on the UI thread, mirrors the log into the text box and,
 * when the flag drops back to 0, shows the error list and the two counts. The language field
 * chooses between two sets of texts for the labels and most messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;


namespace RepEmail
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Holds the worker started by button1_Click; nothing in this class waits on it, and its
        /// progress is seen only through tconResult.
        /// </summary>
        public static Thread tconThread;

        /// <summary>
        /// Run state shared with the worker: 1 while tcon runs, 0 otherwise. The timer, the
        /// select-folder button and the language images read it to block actions during a run.
        /// </summary>
        private static int tconResult = 0;
        /// <summary>
        /// State seen at the previous timer tick, so the tick can react once to each change of
        /// tconResult rather than on every poll.
        /// </summary>
        private static int tconResultPrev = 0;

        /// <summary>
        /// Progress text appended by button1_Click, tcon, parseEml and AddFiles, and copied into
        /// textBox1 by the timer; it is emptied at the start of each run.
        /// </summary>
        private static string log = "";
        /// <summary>
        /// One line per failed file, in the form Error NN :: path; it is shown under the log only
        /// when a run ends.
        /// </summary>
        private static string errLog = "";
        /// <summary>
        /// Files whose times were set (result 0); badCount takes results 2 to 4, and a result of 1
        /// adds to neither.
        /// </summary>
        private static int goodCount = 0;
        private static int badCount = 0;

        /// <summary>
        /// Root folder chosen in the dialog; it reaches the worker through this field because tcon
        /// takes no argument.
        /// </summary>
        private string searchPath = "";
        /// <summary>
        /// Paths found by AddFiles, which only appends, so the button clears the list before each
        /// run.
        /// </summary>
        List<string> fl = new List<String>();

        private DispatcherTimer tm_refresh = new DispatcherTimer();

        /// <summary>
        /// 1 selects the Czech texts and 2 the English ones; langChange knows only these two
        /// values.
        /// </summary>
        public int language = 1;

        public Window1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Worker body: it lists the whole tree first and then handles the files one by one, so no
        /// per-file line appears in the log until listing is done. tconResult goes back to 0 only
        /// after the final message, which is the signal the timer waits for.
        /// </summary>
        private void tcon()
        {
            tconResult = 1;

            AddFiles(searchPath, "*.eml", fl);

            int res;
            foreach (string w in fl)
            {
                res = parseEml(w);
                if (res == 0)
                {
                    goodCount++;
                }
                // A result of 1 fails both checks, so a null path is neither counted nor listed.
                if (res == 2 || res == 3 || res == 4)
                {
                    badCount++;
                    errLog += String.Format("Error {0:00} :: {1}\n", (res - 2), w);
                }
            }

            log += "Nastavení atributů dokončeno.\n";

            tconResult = 0;
        }

        /// <summary>
        /// Returns 0 on success, 2 when the date cannot be parsed, 3 when the file cannot be opened
        /// or its times cannot be set, and 4 when no date line exists. The caller turns 2 to 4 into
        /// "Error 00" to "Error 02", matching the "ERR" codes written to log here. Return 1 comes
        /// only from a null name or the unreachable end.
        /// </summary>
        private int parseEml(string fname)
        {
            if (fname == null) return 1;

            if (language == 1)
                log += "Nastavuji atributy souboru "+fname+"... ";
            else
                log += "Setting file attributes " + fname + "... ";

            // A file that cannot be opened, such as one locked by another program or denied for
            // reading, is reported as ERR 01, because its times cannot be set either.
            System.IO.TextReader tr;
            try
            {
                tr = new StreamReader(fname);
            }
            catch (Exception)
            {
                log += "ERR 01\n";
                return 3;
            }
            // Stays true only if the whole file is read without meeting a Date: line. The first
            // such line decides the result and returns, so later Date: lines are ignored.
            bool isDateNotFound = true;

            string line = null;
            while ((line = tr.ReadLine()) != null)
            {
                // Skipping lines shorter than 7 characters keeps Substring(0, 5) in range. The
                // match is case-sensitive and must start in the first column.
                if (line.Length < 7) continue;

                DateTime date;

                if (line.Substring(0, 5) == "Date:")
                {
                    isDateNotFound = false;

                    // Fields are counted by single spaces. For Date: Tue, 15 Nov 1994 08:12:31
                    // -0500 this gives [1] Tue, [2] 15, [3] Nov, [4] 1994 and [5] 08:12:31; the
                    // zone field is never read.
                    string[] fields = line.Split(' ');
                    try
                    {

                        // First layout, with a weekday: day in [2], month name in [3], year in
                        // [4], time in [5]. A month text outside the twelve abbreviations leaves
                        // month at 1 rather than throwing.
                        int month = 1;
                        switch (fields[3])
                        {
                            case "Jan": month = 1; break;
                            case "Feb": month = 2; break;
                            case "Mar": month = 3; break;
                            case "Apr": month = 4; break;
                            case "May": month = 5; break;
                            case "Jun": month = 6; break;
                            case "Jul": month = 7; break;
                            case "Aug": month = 8; break;
                            case "Sep": month = 9; break;
                            case "Oct": month = 10; break;
                            case "Nov": month = 11; break;
                            case "Dec": month = 12; break;
                        }

                        string[] time = fields[5].Split(':');
                        // A missing field, a non-numeric part or an out-of-range value throws here
                        // and moves control to the second layout.
                        date = new DateTime(Int32.Parse(fields[4]), month, Int32.Parse(fields[2]), Int32.Parse(time[0]), Int32.Parse(time[1]), Int32.Parse(time[2]));
                    }
                    catch (Exception)
                    {
                        // Second layout, without a weekday. Date: 15 Nov 1994 08:12:31 +0000 gives
                        // day [1], month [2], year [3] and time [4]; the first layout failed on it
                        // because fields[4] held 08:12:31, which Int32.Parse rejects.
                        try
                        {
                            int month = 1;
                            switch (fields[2])
                            {
                                case "Jan": month = 1; break;
                                case "Feb": month = 2; break;
                                case "Mar": month = 3; break;
                                case "Apr": month = 4; break;
                                case "May": month = 5; break;
                                case "Jun": month = 6; break;
                                case "Jul": month = 7; break;
                                case "Aug": month = 8; break;
                                case "Sep": month = 9; break;
                                case "Oct": month = 10; break;
                                case "Nov": month = 11; break;
                                case "Dec": month = 12; break;
                            }

                            string[] time = fields[4].Split(':');
                            date = new DateTime(Int32.Parse(fields[3]), month, Int32.Parse(fields[1]), Int32.Parse(time[0]), Int32.Parse(time[1]), Int32.Parse(time[2]));
                        }
                        catch (Exception)
                        {
                            tr.Close();
                            log += "ERR 00\n";
                            return 2;
                        }
                    }

                    // The reader is closed before the times are set, so this method's own handle
                    // is gone when the file is opened to change them.
                    tr.Close();

                    try
                    {
                        // The header's clock time is applied as local time because the offset is
                        // dropped. The three calls run in order, so a failure after the first
                        // leaves some times changed and still reports ERR 01.
                        File.SetCreationTime(fname, date);
                        File.SetLastAccessTime(fname, date);
                        File.SetLastWriteTime(fname, date);
                    }
                    catch (Exception)
                    {
                        log += "ERR 01\n";
                        return 3;
                    }

                    log += "OK\n";

                    return 0;
                
                }
            }

            tr.Close();

            if (isDateNotFound)
            {
                log += "ERR 02\n";
                return 4;
            }

            return 1;
        
        }

        /// <summary>
        /// Refuses to start while a run is active; otherwise it resets all shared state and starts
        /// the worker. Cancelling the dialog leaves the previous results on screen.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            if (tconResult == 1 && language == 1)
            {
                System.Windows.MessageBox.Show("Hledani uz probiha, pockejte na dokonceni.", "Chyba", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            if (tconResult == 1 && language == 2)
            {
                System.Windows.MessageBox.Show("Searching in progress, please wait.", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            DialogResult result = fbd.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                log = "";
                if (language == 1)
                    log += "Prohledávání " + fbd.SelectedPath + "...\n";
                else
                    log += "Searching in " + fbd.SelectedPath + "...\n";
                searchPath = fbd.SelectedPath;
                fl.Clear();
                textBox1.Text = "";
                errLog = "";
                goodCount = 0;
                badCount = 0;
                // With the previous state set to 1, the next tick that sees state 0 shows the
                // summary, even when the worker finished between two ticks.
                tconResultPrev = 1;
                // A new thread is a foreground thread by default, so closing the window does not
                // end the process until the scan finishes.
                tconThread = new Thread(tcon);
                tconThread.Start();
            }
        }

        /// <summary>
        /// Recurses depth-first. A folder that is denied or raises another IO exception, such as an
        /// over-long path or a folder removed during the scan, is logged and skipped together with
        /// its subfolders, but files already added from it stay in the list.
        /// </summary>
        private void AddFiles(string path, string mask, IList<string> files)
        {
            try
            {
                // A folder's own files are added before any of its subfolders are visited. A
                // three-letter extension mask such as *.eml also matches longer extensions that
                // begin with it, such as .emlx.
                Directory.GetFiles(path, mask).ToList().ForEach(s => files.Add(s));
                Directory.GetDirectories(path).ToList().ForEach(s => AddFiles(s, mask, files));
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                if (language==1)
                    log += "Adresář " + path + " nelze otevřít, vynechávám...\n";
                else
                    log += "Directory " + path + " cannot be opened, omiting...\n";
            }
        }

        /// <summary>
        /// A DispatcherTimer runs its ticks on the UI thread, which is the only place these
        /// controls are touched; the worker only writes the static fields.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            tm_refresh.Tick += tm_refresh_tick;
            tm_refresh.Interval = new TimeSpan(0, 0, 0, 0, 10);
            tm_refresh.Start();
        }

        private void tm_refresh_tick(object sender, EventArgs e)
        {
            // While a run is active, the whole log is copied on every tick and scrolled to its
            // last line.
            if (tconResult == 1)
            {
                progressBar1.Visibility = Visibility.Visible;
                textBox1.Text = log;
                textBox1.ScrollToLine(textBox1.LineCount - 1);
            }
            else
            {
                progressBar1.Visibility = Visibility.Hidden;
            }

            // Fires once when a run ends: it writes the log, a dotted separator and the error
            // list, then fills the good and bad labels and shows their icons.
            if (tconResult == 0 && tconResultPrev == 1)
            {
                if (language == 1)
                    textBox1.Text = log + "..............\n" + "Chyby:" + "\n" + errLog;
                else
                    textBox1.Text = log + "..............\n" + "Errors:" + "\n" + errLog;
                textBox1.ScrollToLine(textBox1.LineCount - 1);

                if (language == 1)
                    lbl_ico_g.Content = "U "+goodCount+" email souborů změněny atributy.";
                else
                    lbl_ico_g.Content = "Succesfully changed " + goodCount + " email files attributes.";
                lbl_ico_g.Visibility = Visibility.Visible;
                img_ico_g.Visibility = Visibility.Visible;
                if (language == 1)
                    lbl_ico_r.Content = "U " + badCount + " email souborů nebylo možné změnit atributy. Viz. log.";
                else
                    lbl_ico_r.Content = "Could not change " + badCount + " email files attributes. See log.";
                lbl_ico_r.Visibility = Visibility.Visible;
                img_ico_r.Visibility = Visibility.Visible;
            }

            // Hides the previous summary when a run is seen starting; this needs the previous tick
            // to have seen 0.
            if (tconResult == 1 && tconResultPrev == 0)
            {
                lbl_ico_g.Content = "";
                lbl_ico_g.Visibility = Visibility.Hidden;
                img_ico_g.Visibility = Visibility.Hidden;
                lbl_ico_r.Content = "";
                lbl_ico_r.Visibility = Visibility.Hidden;
                img_ico_r.Visibility = Visibility.Hidden;
            }

            // Remembering the state is what turns the two checks above into one-shot transitions.
            tconResultPrev = tconResult;
        }

        /// <summary>
        /// Opens the licence page with the system's default handler for the address.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.vendor.example/licence");
        }

        /// <summary>
        /// Opens the vendor website, and label6 opens a new message in the default mail client.
        /// </summary>
        private void label7_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start("http://www.vendor.example");
        }

        private void label6_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start("mailto:info@vendor.example");
        }

        /// <summary>
        /// Hover highlighting for the two link labels: light blue while the pointer is over them
        /// and transparent when it leaves.
        /// </summary>
        private void label7_MouseLeave(object sender, MouseEventArgs e)
        {
            label7.Background = new SolidColorBrush(Colors.Transparent);
        }

        private void label7_MouseEnter(object sender, MouseEventArgs e)
        {
            label7.Background = new SolidColorBrush(Colors.LightBlue);
        }

        private void label6_MouseLeave(object sender, MouseEventArgs e)
        {
            label6.Background = new SolidColorBrush(Colors.Transparent);
        }

        private void label6_MouseEnter(object sender, MouseEventArgs e)
        {
            label6.Background = new SolidColorBrush(Colors.LightBlue);
        }

        /// <summary>
        /// Rewrites the button and instruction texts for the current language; any other value
        /// changes nothing. Messages built elsewhere read language each time, so they follow
        /// without a call here.
        /// </summary>
        private void langChange()
        {
            switch (language)
            {
                case 1:
                    button1.Content = "Vybrat složku";
                    label2.Content = "1) stiskněte \"vybrat složku\"";
                    label3.Content = "2) vyberte složku s .eml soubory a případně dalšími podsložkami";
                    label4.Content = "3) stiskněte OK";
                    label5.Content = "4) vyčkejte na dokončení operace a zobrazení závěrečné zprávy";
                    button2.Content = "Právní ustanovení";
                    break;
                case 2:
                    button1.Content = "Select folder";
                    label2.Content = "1) click on \"select folder\"";
                    label3.Content = "2) choose folder with .eml files, subfolders will be processed too";
                    label4.Content = "3) click on OK";
                    label5.Content = "4) wait until the operation is finished and final report displayed";
                    button2.Content = "License";
                    break;
            }
        }

        /// <summary>
        /// Switches to language 1 only while no run is active. Because the worker picks its texts
        /// by language as it logs, this keeps each run's log in one language; the refusal box
        /// appears only when a switch would have happened.
        /// </summary>
        private void image2_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (tconResult == 0)
            {
                if (language != 1)
                {
                    language = 1;
                    langChange();
                }
            }
            else
            {
                if (language != 1)
                    System.Windows.MessageBox.Show("Změna jazyka je možná až po dokončení operace.", "Chyba", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Same as image2_MouseDown, for language 2.
        /// </summary>
        private void image3_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (tconResult == 0)
            {
                if (language != 2)
                {
                    language = 2;
                    langChange();
                }
            }
            else
            {
                if (language != 2)
                    System.Windows.MessageBox.Show("Language change is only possible after operation is finished, please wait.", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Address of the donation page opened by Donate_MouseDown.
        /// </summary>
        private string paypal_uri = @"https://www.paypal.com/cgi-bin/webscr?cmd=_donations&business=PAYPAL_BUSINESS_ID&lc=CZ&item_name=Vendor%20donate&item_number=001&currency_code=USD&bn=PP%2dDonationsBF%3abtn_donateCC_LG%2egif%3aNonHosted";
        private void Donate_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // e.Handled is set only when the start succeeds; if no handler can be started for
                // the address, an error box is shown instead.
                Process.Start(new ProcessStartInfo(paypal_uri));
                e.Handled = true;
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("URL stránky neexistuje nebo se jedná o neznámý protokol.",
                    "EML Atributer - Chyba zobrazení stránky", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
