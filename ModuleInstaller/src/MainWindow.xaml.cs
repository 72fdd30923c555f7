/*
 * Window that installs or removes automatic start of fsnavmapmodule.exe, which is looked for in
 * the folder of the running executable. The activate and deactivate buttons read the simulator
 * radio buttons and the manual-selection checkbox, then take one of two routes.
 * changeAutostartConfiguration edits a launch XML under the per-user application-data folder
 * through FSConfigUtility, while setupPrepar3Dv4 writes or deletes a standalone add-on.xml under
 * the documents folder. Results appear in message boxes: on the XML route, ControlledError text is
 * shown directly and other exceptions get a generic message.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;


namespace ModuleInstaller
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets the module to autostart with the simulator
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            bool fsx, p3d, p3dv4;
            // The casts assume IsChecked is never null, which holds while these controls are
            // two-state.
            fsx = (bool)radioFSX.IsChecked;
            p3d = (bool)radioP3D.IsChecked;
            p3dv4 = (bool)radioP3Dv4.IsChecked;
            // The v4 radio button takes precedence and ignores checkBox1; otherwise the fsx and
            // p3d flags go to the launch-XML route.
            if (p3dv4)
            {
                setupPrepar3Dv4(true);
            }
            else
            {
                changeAutostartConfiguration(true, (bool)checkBox1.IsChecked, fsx, p3d);
            }
            
        }

        /// <summary>
        /// Removes the autostart with simulator configuration
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            bool fsx, p3d, p3dv4;
            fsx = (bool)radioFSX.IsChecked;
            p3d = (bool)radioP3D.IsChecked;
            p3dv4 = (bool)radioP3Dv4.IsChecked;
            if (p3dv4)
            {
                setupPrepar3Dv4(false);
            } else
            {
                changeAutostartConfiguration(false, (bool)checkBox1.IsChecked, fsx, p3d);
            }
            
        }


        /// <summary>
        /// activate picks add or remove, manual lets the user choose the XML file, and fsx picks
        /// the default folder; if both flags are true, fsx wins because getSimulatorConfigDir tests
        /// only fsx.
        /// </summary>
        private void changeAutostartConfiguration(bool activate, bool manual, bool fsx, bool p3d)
        {
            // With neither flag set no folder can be derived, so nothing is touched.
            if (!fsx && !p3d)
            {
                MessageBox.Show("You must specify a simulator!");
                return;
            }

            FSConfigUtility utility = new FSConfigUtility();

            // Locate module file
            String moduleFile = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + @"\fsnavmapmodule.exe";            
            // Locate fs configuration file
            String configDir = getSimulatorConfigDir(fsx);
            // The default target is EXE.xml inside the folder returned by getSimulatorConfigDir.
            String configFile = configDir + @"\EXE.xml";

            // Manual configuration file selection
            if (manual)
            {
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.FileName = "EXE";
                dialog.DefaultExt = ".xml";
                dialog.InitialDirectory = configDir;
                dialog.Filter = "FSX configuration file (.xml)|*.xml";

                // Cancelling or closing the dialog yields false or null, which abandons the change
                // without touching any file.
                Nullable<bool> result = dialog.ShowDialog();
                if (result == true)
                {
                    configFile = dialog.FileName;
                }
                else
                {
                    MessageBox.Show("Selected file is not valid!");
                    return;
                }
            }

            // Three cases: a missing file while activating creates the folder and a new file that
            // holds only the module entry; an existing file is activated or deactivated; a missing
            // file while deactivating is only reported.
            if ((!File.Exists(configFile)) & activate) // Create configuration file for that simulator
            {
                if (!Directory.Exists(configDir))
                {
                    Directory.CreateDirectory(configDir);
                }

                // This call sits outside the try block below.
                utility.ActivateAutoStartFromScratch(configFile, moduleFile);
                MessageBox.Show("Simulator configuration file has been successfully updated!");
                return;
            }
            else if (File.Exists(configFile))
            {
                try
                {
                    if (activate)
                    {
                        utility.ActivateAutoStart(configFile, moduleFile, null);
                        MessageBox.Show("Simulator configuration file has been successfully updated!");
                        return;
                    } else
                    {
                        utility.DeactivateAutoStart(configFile);
                        MessageBox.Show("Simulator configuration file has been successfully updated!");
                    }
                }
                catch (ControlledError error)
                {
                    MessageBox.Show(error.Message);
                }
                catch (Exception)
                {
                    MessageBox.Show("An error has occurred updating simulator configuration file!");
                }
            }
            else
            { // Configuration file not found
                MessageBox.Show("Simulator configuration file couldn't be found!");
           }
        }

        /// <summary>
        /// Returns the roaming application-data folder plus one fixed subfolder when fsx is true
        /// and another when it is false.
        /// </summary>
        private String getSimulatorConfigDir(bool fsx)
        {
            string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            if (fsx)
            {
                appDataFolder = appDataFolder + @"\Microsoft\FSX";
            } else // PREPAR3D
            {
                appDataFolder = appDataFolder + @"\Lockheed Martin\Prepar3D";
            }
            return appDataFolder;
        }

        /// <summary>
        /// Both the file write and the later folder deletion in setupPrepar3Dv4 use this documents
        /// subfolder.
        /// </summary>
        private String getPrepar3Dv4AddonsDir()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Prepar3D v4 Add-ons\fsnavmap";
        }

        /// <summary>
        /// Whether add-on.xml exists is the only thing that decides if the plugin counts as
        /// registered; its contents are never read.
        /// </summary>
        private void setupPrepar3Dv4(bool activate)
        {
            FSConfigUtility utility = new FSConfigUtility();

            // Locate module file
            String moduleFile = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + @"\fsnavmapmodule.exe";
            // Locate fs configuration file
            String dataDir = getPrepar3Dv4AddonsDir();
            String addOnFile = dataDir + @"\add-on.xml";

            if (activate)
            {
                // An existing file is left unchanged, whatever it contains.
                if (File.Exists(addOnFile))
                {
                    MessageBox.Show("FS Navigation Map plugin is already registered!");
                    return;
                } else
                {
                    if (!Directory.Exists(dataDir))
                    {
                        Directory.CreateDirectory(dataDir);
                    }
                    utility.createPrepar3Dv4AddonFile(addOnFile, moduleFile);
                    MessageBox.Show("FS Navigation Map plugin has been correctly registered!");
                }
            } else if (!activate)
            {
                if (File.Exists(addOnFile))
                {
                    File.Delete(addOnFile);
                    // The file goes first because Directory.Delete without the recursive flag only
                    // succeeds on an empty directory.
                    Directory.Delete(dataDir);
                    MessageBox.Show("FS Navigation Map plugin has been correctly unregistered!");
                } else
                {
                    MessageBox.Show("FS Navigation Map plugin is not registered!");
                }
            }
        }
        

        private void button3_Click(object sender, RoutedEventArgs e)
        {
            // Ends the WPF application, which closes this window.
            Application.Current.Shutdown();
        }

        private void checkBox1_Checked(object sender, RoutedEventArgs e)
        {

        }
    }
}
