/*
 * Shows one mod pack as a list row with its name, description, author line and thumbnail, plus an
 * install status and an install or uninstall button. The constructor fills the text through the
 * three properties, whose setters push each value straight into its text block, and then calls
 * CheckState. CheckState is rerun after each install or uninstall, so the status and buttons
 * follow the pack's current state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Input = System.Windows.Input;

using LibCalvevik;
using Extensions;

namespace PowerTool_WPF
{
    /// <summary>
    /// Interaction logic for ModPackListViewItem.xaml
    /// </summary>
    public partial class ModPackListViewItem : UserControl
    {
        private ModPack ModPackage { get; set; }
        private string modTitle;

        private string modDescription;

        private string modAuthorDate;

        public ModPackListViewItem(ModPack mod)
        {
            if (Application.Current != null)
            {
                InitializeComponent();

                ModPackage = mod;

                this.ModTitle = mod.Name;
                this.ModDescription = mod.Description;
                // The date shows the day without a leading zero, the abbreviated month name of the
                // current culture and a four-digit year.
                this.ModAuthorDate = "Created by " + mod.Author + " on " + mod.Date.ToString("d-MMM-yyyy");
                this.imgModThumbnail.Source = App.GetImageStream(mod.Thumbnail);

                CheckState();
            }
        }

        /// <summary>
        /// Refreshes ModPackage.Installed from IsInstalled() and picks one of three states.
        /// Installed shows only Uninstall; not installed but compatible shows an enabled Install;
        /// otherwise Install stays visible but disabled.
        /// </summary>
        private void CheckState()
        {
            if (ModPackage != null)
            {
                ModPackage.Installed = ModPackage.IsInstalled();
                if (ModPackage.Installed)
                {
                    this.txtModInstallStatus.Text = "Installed";
                    this.btnModActionUninstall.Visibility = Visibility.Visible;
                    this.btnModActionInstall.Visibility = Visibility.Collapsed;
                }
                else if (ModPackage.IsCompatible())
                {
                    this.txtModInstallStatus.Text = "Compatible";
                    this.btnModActionUninstall.Visibility = Visibility.Collapsed;
                    this.btnModActionInstall.Visibility = Visibility.Visible;
                    this.btnModActionInstall.IsEnabled = true;
                }
                else
                {
                    this.txtModInstallStatus.Text = "Incompatible";
                    this.btnModActionUninstall.Visibility = Visibility.Collapsed;
                    this.btnModActionInstall.Visibility = Visibility.Visible;
                    this.btnModActionInstall.IsEnabled = false;
                }
            }
        }

        public string ModTitle
        {
            get
            {
                return modTitle;
            }
            set
            {
                modTitle = value;
                this.txtModTitle.Text = modTitle;
            }
        }

        public string ModDescription
        {
            get
            {
                return modDescription;
            }
            set
            {
                modDescription = value;
                this.txtModDescription.Text = modDescription;
            }
        }
        public string ModAuthorDate
        {
            get
            {
                return modAuthorDate;
            }
            set
            {
                modAuthorDate = value;
                this.txtModAuthorDate.Text = modAuthorDate;
            }
        }

        private void UserControl_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// The status is read back from the pack afterwards instead of being set directly from the
        /// action taken.
        /// </summary>
        private void btnModActionInstall_MouseClick(object sender, EventArgs e)
        {
            ModPackage.Install();
            CheckState();
        }

        private void btnModActionUninstall_MouseClick(object sender, EventArgs e)
        {
            ModPackage.Uninstall();
            CheckState();
        }
    }
}
