namespace PridaTix
{
    /// <summary>
    /// Messages about the state of the crypto system. This PridaTix.MSG hides
    /// System.Windows.Interop.MSG in files that import System.Windows.Interop.
    /// </summary>
    public static class MSG
    {
        public static string CryptNotInit()
        {
            return "Криптосистема не инициализирована! Проверьте настройки криптозащиты почтового ящика и наличие личного сертификата.";
        }

        public static void CryptoNotInited()
        {
            App.InformDialogue("Внимание!", CryptNotInit());
        }

        /// <summary>Asks whether the name and address of the contact are to be taken from the certificate.</summary>
        public static bool InfoFromCertToContact()
        {
            return App.ConfirmDialogue("Данные сертификата", "Заменить имя и адрес электронной почты контакта данными из сертификата?");
        }
    }
}
