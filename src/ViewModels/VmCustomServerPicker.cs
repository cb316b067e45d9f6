/*
 * Drives the dialogs that choose which custom servers to export or import, and the password prompt
 * that opens an encrypted list. Each picker row starts checked and calls back into its picker when
 * toggled, so the picker re-evaluates its commands. Export serializes the checked entries,
 * optionally sealing them with a password on a worker thread, then copies the text to the
 * clipboard or saves it to a file; import hands the checked entries to the server store and
 * reports the count it returns. The password view model decrypts and parses a list off the UI
 * thread and passes only valid entries to its callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Ralmelix.Core;
using Ralmelix.ViewModels.Utils;
using Newtonsoft.Json;

namespace Ralmelix.ViewModels
{
    public class CustomServerPickerItem : PropertyChangedHandler
    {
        public CustomServerEntry Entry { get; }

        public string Name => Entry.Server.Name;
        public string Summary => Entry.Server.Summary;

        public Uri FlagSource
        {
            get
            {
                // Relative URI to the bundled flag; null without a country, when ShowGlobe is true
                // instead.
                if (!string.IsNullOrEmpty(Entry.Server.Country))
                    return new Uri($"/Resources/CountryFlags/{Entry.Server.Country}.png", UriKind.Relative);
                return null;
            }
        }

        public bool ShowGlobe => string.IsNullOrEmpty(Entry.Server.Country);

        // Why the row is offered for import: a new server or one with different data.
        public string Tag { get; }
        public bool HasTag => !string.IsNullOrEmpty(Tag);

        /// <summary>
        /// Rows start checked, so everything is selected when the dialog opens.
        /// </summary>
        private bool _isChecked = true;
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                HandlePropertyChanged(nameof(IsChecked));
                // Lets the owning picker recheck whether its commands can run.
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Set by the picker's constructor to its Refresh; null until then, so toggling a row
        /// earlier notifies nobody.
        /// </summary>
        internal Action Changed;

        public CustomServerPickerItem(CustomServerEntry entry, string tag)
        {
            Entry = entry;
            Tag = tag;
        }
    }

    public class VmCustomServerPicker : PropertyChangedHandler
    {
        public enum PickerMode { Export, Import }

        private readonly Action hideDialog;

        public PickerMode Mode { get; }

        public bool IsExport => Mode == PickerMode.Export;

        public string Title => LocalizationHelper.GetString(IsExport
            ? "loc_CustomServers_ExportTitle"
            : "loc_CustomServers_ImportTitle");

        public List<CustomServerPickerItem> Items { get; }

        private bool _encrypt;
        public bool Encrypt
        {
            get => _encrypt;
            set { _encrypt = value; HandlePropertyChanged(nameof(Encrypt)); Refresh(); }
        }

        private string _encryptPassword = string.Empty;
        public string EncryptPassword
        {
            get => _encryptPassword;
            set { _encryptPassword = value ?? string.Empty; HandlePropertyChanged(nameof(EncryptPassword)); Refresh(); }
        }

        private string _encryptConfirm = string.Empty;
        public string EncryptConfirm
        {
            get => _encryptConfirm;
            set { _encryptConfirm = value ?? string.Empty; HandlePropertyChanged(nameof(EncryptConfirm)); Refresh(); }
        }

        /// <summary>
        /// Reported only while encryption is on and something has been typed into the confirmation:
        /// password "ab" with confirm "" gives false, with confirm "a" gives true.
        /// </summary>
        public bool PasswordsMismatch => Encrypt && EncryptConfirm.Length > 0 && EncryptPassword != EncryptConfirm;

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            // Refreshing here disables both run commands while encryption is in progress.
            private set { _isBusy = value; HandlePropertyChanged(nameof(IsBusy)); Refresh(); }
        }

        private VmCustomServerPicker(PickerMode mode, List<CustomServerPickerItem> items, Action hideDialog)
        {
            Mode = mode;
            Items = items;
            this.hideDialog = hideDialog;

            foreach (var item in items)
                item.Changed = Refresh;

            // The primary button exports to a file or imports, depending on mode; it shares CanRun
            // with the copy command.
            PrimaryCommand = new ActionCommand(
                mode == PickerMode.Export ? () => Export(false) : (Action)Import,
                CanRun);

            // Copy always exports, sending the text to the clipboard.
            CopyCommand = new ActionCommand(
                () => Export(true),
                CanRun);

            CancelCommand = new ActionCommand(hideDialog);
            SelectAllCommand = new ActionCommand(() => SetAll(true));
            SelectNoneCommand = new ActionCommand(() => SetAll(false));
        }

        public static VmCustomServerPicker ForExport(IEnumerable<CustomServerEntry> entries, Action hideDialog)
        {
            return new VmCustomServerPicker(
                PickerMode.Export,
                entries.Select(e => new CustomServerPickerItem(e, null)).ToList(),
                hideDialog);
        }

        public static VmCustomServerPicker ForImport(IEnumerable<CustomServerEntry> entries, Action hideDialog)
        {
            return new VmCustomServerPicker(
                PickerMode.Import,
                entries.Select(e => new CustomServerPickerItem(e,
                    LocalizationHelper.GetString(VPNApp.CustomServers.Existing(e.Server) == null
                        ? "loc_CustomServers_New"
                        : "loc_CustomServers_Updates"))).ToList(),
                hideDialog);
        }

        /// <summary>
        /// Deferred query, so it reflects the check boxes at each enumeration.
        /// </summary>
        private IEnumerable<CustomServerEntry> Selected => Items.Where(i => i.IsChecked).Select(i => i.Entry);

        /// <summary>
        /// Needs at least one checked row and no encryption in progress; with encryption on, the
        /// password must be non-empty and equal its confirmation.
        /// </summary>
        private bool CanRun()
        {
            if (IsBusy || !Items.Any(i => i.IsChecked))
                return false;

            return !Encrypt || (EncryptPassword.Length > 0 && EncryptPassword == EncryptConfirm);
        }

        // Команды не следят за полями сами — перепроверяем явно, когда что-то меняется.
        private void Refresh()
        {
            HandlePropertyChanged(nameof(PasswordsMismatch));
            PrimaryCommand?.UpdateCanExecute();
            CopyCommand?.UpdateCanExecute();
        }

        /// <summary>
        /// Each assignment fires the row's Changed, so Refresh runs once per item.
        /// </summary>
        private void SetAll(bool value)
        {
            foreach (var item in Items)
                item.IsChecked = value;
        }

        public ActionCommand PrimaryCommand { get; }

        public ActionCommand CopyCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand SelectNoneCommand { get; }

        private async Task<string> ExportText()
        {
            // Serialized with format version 1 and indented output.
            var plain = CustomServerExport.Serialize(Selected, 1, Formatting.Indented);
            if (!Encrypt)
                return plain;

            // Captured before leaving the UI thread so later edits cannot affect the running seal.
            var password = EncryptPassword;
            IsBusy = true;
            try
            {
                // Sealing and encoding run on the thread pool; the finally block clears IsBusy
                // even if sealing throws.
                return await Task.Run(() => EncryptedServerList.Seal(plain, password).Encode());
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async void Export(bool toClipboard)
        {
            // Counted before awaiting, while the selection cannot change under the busy state.
            var count = Selected.Count();
            var text = await ExportText();

            // When SaveFile returns false, the dialog stays open and no message is shown.
            if (toClipboard)
                CustomServerTransfer.CopyText(text);
            else if (!CustomServerTransfer.SaveFile(text))
                return;

            hideDialog();
            VPNApp.ShowDialog(Title, string.Format(LocalizationHelper.GetString("loc_CustomServers_Exported"), count), null);
        }

        private void Import()
        {
            // The message reports the number the store's Import returns, not the number of checked
            // rows.
            var imported = VPNApp.CustomServers.Import(Selected);
            hideDialog();
            VPNApp.ShowDialog(Title, string.Format(LocalizationHelper.GetString("loc_CustomServers_Imported"), imported), null);
        }
    }

    // The password prompt that precedes decrypting an encrypted server list. What was
    // decrypted goes back up as the list of servers.
    public class VmCustomServerPassword : PropertyChangedHandler
    {
        private readonly EncryptedServerList list;
        private readonly Action hideDialog;
        private readonly Action<List<CustomServerEntry>> onOpened;

        private string _password = string.Empty;
        public string Password
        {
            get => _password;
            // Typing clears the previous error and rechecks whether Unlock can run.
            set { _password = value ?? string.Empty; HandlePropertyChanged(nameof(Password)); Error = null; UnlockCommand.UpdateCanExecute(); }
        }

        private string _error;
        public string Error
        {
            get => _error;
            private set { _error = value; HandlePropertyChanged(nameof(Error)); HandlePropertyChanged(nameof(HasError)); }
        }
        public bool HasError => !string.IsNullOrEmpty(Error);

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            private set { _isBusy = value; HandlePropertyChanged(nameof(IsBusy)); UnlockCommand.UpdateCanExecute(); }
        }

        public VmCustomServerPassword(EncryptedServerList list, Action hideDialog, Action<List<CustomServerEntry>> onOpened)
        {
            this.list = list;
            this.hideDialog = hideDialog;
            this.onOpened = onOpened;

            // Unlock needs a non-empty password and no decryption in progress.
            UnlockCommand = new ActionCommand(Unlock, () => !IsBusy && Password.Length > 0);
            CancelCommand = new ActionCommand(hideDialog);
        }

        public ActionCommand UnlockCommand { get; }
        public ICommand CancelCommand { get; }

        private async void Unlock()
        {
            IsBusy = true;
            // Captured before the await so the worker uses the password as it was when Unlock ran.
            var password = Password;
            try
            {
                // Decryption runs on the thread pool; parsing happens back on the calling context
                // and may produce null.
                var entries = CustomServerExport.Parse(await Task.Run(() => list.Open(password)));
                // Entries whose server fails its validity check are dropped before anything is
                // handed on.
                var valid = entries?.Where(e => e.Server.IsValid).ToList();

                // A null or empty result keeps the prompt open with a "nothing found" error.
                if (valid == null || valid.Count == 0)
                {
                    Error = LocalizationHelper.GetString("loc_CustomServers_NothingFound");
                    return;
                }

                // The prompt is hidden before the callback, which receives only the valid entries.
                hideDialog();
                onOpened(valid);
            }
            catch (EncryptedServerList.WrongPasswordException)
            {
                // A wrong password or unsupported format keeps the prompt open with a matching
                // localized error.
                Error = LocalizationHelper.GetString("loc_CustomServers_WrongPassword");
            }
            catch (EncryptedServerList.UnsupportedException)
            {
                Error = LocalizationHelper.GetString("loc_CustomServers_Unsupported");
            }
            finally
            {
                // Always re-enables Unlock, including after the early return and after a caught
                // exception.
                IsBusy = false;
            }
        }
    }
}
