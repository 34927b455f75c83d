using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ViewSync.UI
{
    /// <summary>
    /// Lets the user pick one of the twelve UI languages. Each language is shown by its own name,
    /// so a user can find it whatever language the UI is in now.
    /// </summary>
    public class ChooseLanguage : Form
    {
        /// <summary>
        /// The language the UI shows now. ViewSync.SetAppLanguage sets it from the saved settings;
        /// the dialog preselects it and compares the choice against it.
        /// </summary>
        public static ViewSyncLanguage LastSetLanguage = ViewSyncLanguage.ENGLISH;

        /// <summary>
        /// Set only when OK switched to another language; ChooseLanguage_Command then saves it.
        /// </summary>
        public bool WasChanged { get; private set; }

        /// <summary>
        /// In the order of ViewSyncLanguage, so a list index is the enum value.
        /// </summary>
        private static readonly string[] LanguageNames =
        {
            "English", "Magyar", "Українська", "Русский", "Français", "Español", "Deutsch",
            "简体中文", "繁體中文", "Italiano", "Беларуская", "日本語"
        };

        private readonly ListBox _languageList;

        public ChooseLanguage()
        {
            SuspendLayout();

            Text = ViewSyncResources.Ribbon_SelectLanguage;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(260, 260);

            _languageList = new ListBox { Location = new Point(12, 12), Size = new Size(236, 200) };
            _languageList.Items.AddRange(LanguageNames);
            _languageList.SelectedIndex = (int)LastSetLanguage;

            var okButton = new Button { Text = "OK", Location = new Point(92, 224), Size = new Size(75, 25) };
            okButton.Click += OkButton_Click;
            var cancelButton = new Button
            {
                Text = "Cancel",
                Location = new Point(173, 224),
                Size = new Size(75, 25),
                DialogResult = DialogResult.Cancel
            };

            Controls.Add(_languageList);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;

            ResumeLayout(false);
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            var chosen = (ViewSyncLanguage)_languageList.SelectedIndex;
            if (chosen != LastSetLanguage)
            {
                TextLibrary.SetLanguage(chosen);
                LastSetLanguage = chosen;
                WasChanged = true;
                RelabelRibbon();
            }
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Kept in its own method, and never inlined, because the JIT loads class ViewSync when it
        /// compiles a method that names it, and that class holds WPF image fields that cannot load
        /// where WPF is missing (Mono on Linux). So the dialog, and OK up to this call, still run there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RelabelRibbon()
        {
            ViewSync.thisApp.ModifyRibbonOnLanguageChange();
        }
    }
}
