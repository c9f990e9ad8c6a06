/*
 * Sets the visible Russian text of the main window's controls in one pass, writing Content,
 * Header, Title, Text or ToolTip either on a control field or on a child picked by index from a
 * named parent's Items or Children. The method keeps no state and reads nothing back, so a second
 * call rewrites the same strings. The positional lines cast each child to an expected type, so
 * they depend on the count, type and order of those children when the method runs. A collection
 * that is too short throws ArgumentOutOfRangeException and a child of another type throws
 * InvalidCastException. A reorder among children of the same type swaps captions with no error.
 */
using System.Windows.Controls;
using dp = DP_WPF.Controls;

namespace PridaTix
{
    public partial class MainForm
    {
        /// <summary>
        /// The captions of the elements BuildLayout (MainForm.BuildLayout.cs) creates without text.
        /// Unnamed elements are reached through the collections of their named parents, in the
        /// order BuildLayout adds them. Icon-only places (quick-access bar, image buttons, narrow
        /// icon columns) carry a ToolTip instead.
        /// </summary>
        private void SetLayoutCaptions()
        {
            // Status lamps (their ToolTip is the state text written by DiagState).
            dgTransport.Content = "Транспорт";
            // Assigning Content leaves the lamp's ToolTip as it is, so state text already written
            // there survives this call.
            dgCrypt.Content = "Криптозащита";
            dgDioPost.Content = "Программа";

            // Ribbon tabs
            ((dp.RibbonTabItem)MenuRibbon.Items[0]).Title = "Почта";
            ((dp.RibbonTabItem)MenuRibbon.Items[1]).Title = "Контакты";
            // This tab is reached through its field, so its position does not matter. The Items[3]
            // and Items[4] lines around it count raw positions in MenuRibbon.Items, so a tab
            // inserted ahead of them would move their titles onto the wrong tabs.
            tabSettings.Title = "Настройки";
            ((dp.RibbonTabItem)MenuRibbon.Items[3]).Title = "Сервис";
            ((dp.RibbonTabItem)MenuRibbon.Items[4]).Title = "Справка";

            // Messages tab
            mGroup1_1.Title = "Письма";
            // The split button's Content and its drop-down entries' Header values are separate
            // properties. The button shows the short text, and the entries below carry the longer
            // wording.
            mSendReceive.Content = "Принять и отправить";
            mSendReceive1.Header = "Принять и отправить почту для всех ящиков";
            mSendReceive2.Header = "Принять и отправить";
            mSendReceive3.Header = "Отправить";
            mSendReceive4.Header = "Получить";
            mSendReceive5.Header = "Получить повторно";
            mNew.Content = "Создать";
            // The same three captions are written again for tNew's entries in the quick-access
            // bar. A wording change has to be made in both places.
            mNewMessage.Header = "Новое письмо";
            mNewMessageText.Header = "Текстовое письмо";
            mNewMessageWord.Header = "Письмо в Word";
            mOpenMail.Content = "Открыть";
            mGroup1_2.Title = "Ответ";
            mReply2.Content = "Ответить";
            mReplyAll.Content = "Ответить всем";
            mForward.Content = "Переслать";
            mForward1.Header = "Переслать";
            mForward2.Header = "Переслать вложением";
            mRedirect2.Header = "Перенаправить";
            // Group fields are set by name, so their numeric suffixes need not follow this order:
            // mGroup1_4 is assigned before mGroup1_3.
            mGroup1_4.Title = "Действия";
            mPrint.Content = "Печать";
            mSave.Content = "Сохранить сообщение";
            mSaveContact.Content = "В адресную книгу";
            mMailHeader.Content = "Заголовок";
            mGroup1_3.Title = "Удаление";
            mSpam.Content = "Спам";
            mNotSpam.Content = "Не спам";
            mDelete.Content = "Удалить";
            mGroup1_5.Title = "Поиск";
            mContactMessages.Content = "Письма контакта";
            mFind.Content = "Поиск писем";

            // Contacts tab
            mGroup2_1.Title = "Письмо";
            mContactMail.Content = "Написать";
            сmContactMail.Header = "Письмо контакту";
            сmGroupMail.Header = "Письмо группе";
            mGroup2_2.Title = "Контакты";
            mContactNew.Content = "Создать";
            mContactOpen.Content = "Открыть";
            mContactDelete.Content = "Удалить";
            mGroup2_3.Title = "Группы";
            mNewContactGroup.Content = "Создать группу";
            mDeleteContactGroup.Content = "Удалить группу";
            mGroup2_4.Title = "Импорт и экспорт";
            mContactImport.Content = "Импорт";
            // The file masks in parentheses are display text only. This method sets no file-dialog
            // filter.
            mContactImport_dipostcatxt.Header = "Текстовая адресная книга Zenrenix CA (addrbook*.txt)";
            mContactImport_dipostca.Header = "Адресная книга Zenrenix CA (addrbook*.bin)";
            mContactImport_DioPost.Header = "Файлы контактов (*.contact)";
            mContactImport_vcard.Header = "Визитные карточки (*.vcf)";
            mContactImport_csv.Header = "Таблица CSV (*.csv)";
            mContactImport_text.Header = "Текстовый файл (*.txt)";
            mContactImport_outlook.Header = "Из Microsoft Outlook";
            mContactImport_google.Header = "Из аккаунта Google";
            mContactImport_cert.Header = "Сертификаты (*.cer)";
            mContactImport_ldap.Header = "Сертификаты из LDAP";
            mContactExport.Content = "Экспорт";
            mExportTodipostcatxt.Header = "Текстовая адресная книга Zenrenix CA";
            mContactExport_DioPost.Header = "Файлы контактов (*.contact)";
            mVCardExport_DioPost.Header = "Формат vCard, один файл";
            mVCardExport2_DioPost.Header = "Формат vCard, файл на каждый контакт";
            mExportToOutlook.Header = "В Microsoft Outlook";
            mExportToEMail.Header = "Отправить по почте (vCard)";
            mExportToEMailDP.Header = "Отправить по почте (Zenrenix CA)";

            // Settings tab
            mGroup3_1.Title = "Программа";
            mUserProfile.Content = "Профиль";
            mDioSetup.Content = "Параметры";
            // The theme and icon-set entries below get only their Header text. Any checked or
            // selected state they carry is left untouched.
            mTheme_UI.Content = "Оформление";
            mTheme_Gray2.Header = "Светло-серая тема";
            mTheme_Gray.Header = "Серая тема";
            mTheme_Blue2.Header = "Синяя тема Windows 7";
            mTheme_Blue.Header = "Синяя тема";
            mTheme_Icons1.Header = "Набор значков 1";
            mTheme_Icons2.Header = "Набор значков 2";
            mTheme_Icons3.Header = "Набор значков 3";
            mAutoHide.Header = "Скрывать ленту";
            mGroup3_2.Title = "Почтовые ящики";
            mMailboxSettings.Content = "Параметры ящика";
            mMailboxRules.Content = "Правила сортировки";
            mScanFolders.Content = "Сканируемые папки";
            mNewMailbox.Content = "Новый ящик";
            mMailboxDelete.Content = "Удалить ящик";
            mPreview.Content = "Просмотр";
            msPreview.Content = "Область просмотра";
            // These are only the captions of the three preview-pane positions. Which position is
            // active is not set here.
            mprvRight.Header = "Справа";
            mprvBottom.Header = "Снизу";
            mprvNone.Header = "Не показывать";
            mGroup3_3.Title = "Трансляции RSS";
            mRssAdd.Content = "Добавить";
            mRssRemove.Content = "Удалить";
            mRssEdit.Content = "Изменить";
            mGroup3_4.Title = "Журналы";
            mShowTranspLog.Content = "Журнал транспорта";
            mShowCryptLog.Content = "Журнал криптозащиты";
            mGroup3_5.Title = "Система";
            mStartup.Content = "Запуск с Windows";
            mAutologin.Content = "Автовход";
            mMailTo.Content = "Почта по умолчанию";

            // Tools tab
            mGroup4_1.Title = "Данные";
            mImport.Content = "Импорт";
            // The import entries here are captioned under the Tools tab. The Contacts tab above
            // has its own separate import entries, each with its own field.
            mImport_dipostca.Header = "Из Dipost CA";
            mImport_emls.Header = "Письма из файлов (*.eml)";
            mImport_folders.Header = "Почтовые папки";
            mExport.Content = "Экспорт";
            mExport_emls.Header = "Письма папки в файлы (*.eml)";
            mExport_folders.Header = "Архив профиля";
            mExport_DioPostFolder.Header = "Каталог профиля";
            mOpenEmailFile.Content = "Открыть файл письма";
            mGroup4_2.Title = "Запись и заметки";
            mAttachSound.Content = "Голосовое сообщение";
            mAttachVideo.Content = "Видео сообщение";
            // mNewNote gets button text through Content, while its drop-down entries (mmNewNote to
            // mmShowNotes) get Header text.
            mNewNote.Content = "Заметка";
            mmNewNote.Header = "Новая заметка";
            mmDeleteNotes.Header = "Удалить все заметки";
            mmHideNotes.Header = "Скрыть заметки";
            mmShowNotes.Header = "Показать заметки";

            // Help tab
            mGroup5_1.Title = "Справка";
            mPridaTixBook.Content = "Руководство";
            mGroup5_2.Title = "Разделы справки";
            mHelpInterface.Content = "Интерфейс";
            mHelpMailbox.Content = "Почтовый ящик";
            mHelpMail.Content = "Письма";
            mHelpMailFolders.Content = "Папки";
            mHelpSpam.Content = "Спам";
            mHelpCrypto.Content = "Криптозащита";
            mHelpAddressBook.Content = "Адресная книга";

            // Side bar and content tabs
            tabFolders.Header = "Почта";
            ((dp.OutlookSection)bar.Items[1]).Header = "Контакты";
            // bar.Items[1] above is cast to OutlookSection, and ContentBar.Items[0] and Items[1]
            // below are cast to TabItem. Those collections must keep items of those types at those
            // positions, or the cast throws.
            btn_ShowBar.Content = "Панель папок";
            barNewMail.Content = "Новое письмо";
            barCheckMail.Content = "Принять и отправить";
            ((TabItem)ContentBar.Items[0]).Header = "Почта";
            ((TabItem)ContentBar.Items[1]).Header = "Контакты";

            // Search folders and their menu
            sfBar.Header = "Папки поиска";
            // cmNewMessage2 here and cmNewMessage in the mailbox menu get the same caption through
            // separate fields, as do sfSendReceive and fldSendReceive. Each copy has to be edited
            // on its own.
            cmNewMessage2.Header = "Новое письмо";
            sfSendReceive.Header = "Принять и отправить";
            sfNew.Header = "Новая папка поиска";
            sfDelete.Header = "Удалить папку поиска";
            sfEdit.Header = "Изменить папку поиска";
            sfDeleteMessages.Header = "Удалить все письма";
            sfExport.Header = "Экспорт";
            sfExportMessages.Header = "Письма в файлы (*.eml)";

            // Mailboxes and their menu
            mbBar.Header = "Почтовые ящики";
            // The next two lines caption contextMenu.Items[1] and Items[2] by position. Inserting
            // an entry ahead of them shifts both captions, and a Separator at either position
            // makes the MenuItem cast throw.
            cmNewMessage.Header = "Новое письмо";
            ((MenuItem)contextMenu.Items[1]).Header = "Свернуть все папки";
            ((MenuItem)contextMenu.Items[2]).Header = "Развернуть все папки";
            fldSendReceive.Header = "Принять и отправить";
            fldReReceive.Header = "Получить повторно";
            fldRepareMessages.Header = "Восстановить письма";
            sfNewInMB.Header = "Новая папка поиска";
            fldNew.Header = "Новая папка";
            fldDelete.Header = "Удалить папку";
            fldEdit.Header = "Изменить папку";
            fldInfo.Header = "Сведения о папке";
            fldDeleteMessages.Header = "Удалить все письма";
            fldExport.Header = "Экспорт";
            fldExportMessages.Header = "Письма в файлы (*.eml)";
            fldImport.Header = "Импорт";
            fldImportMessages.Header = "Письма из файлов (*.eml)";
            fldRulesMailBox.Header = "Правила сортировки";
            fldAdjustMailBox.Header = "Параметры ящика";

            // RSS and its menu
            rssBar.Header = "Трансляции RSS";
            // The RSS context entries are set by name, so their order in the menu does not affect
            // which caption each one receives.
            cmRssUpdate.Header = "Обновить";
            cmRssNew.Header = "Добавить трансляцию";
            cmRssEdit.Header = "Изменить трансляцию";
            cmRssDelete.Header = "Удалить трансляцию";

            // Address book tree and the groups menu
            abook_profile.Header = "Адресная книга";
            cmNewContactGroup.Header = "Создать группу";
            cmDeleteContactGroup.Header = "Удалить группу";

            // Mail list header buttons and columns
            ((dp.RibbonButton)MailsHeader.Children[2]).Content = "Во весь экран";
            ((dp.RibbonButton)MailsHeader.Children[3]).Content = "Обычный вид";
            // The four narrow columns up to colHAtt each show a single symbol as Content and the
            // full word as ToolTip. The text columns from colHFrom on get only Content.
            colHImp.Content = "!";
            colHImp.ToolTip = "Важность";
            colHFlag.Content = "⚑";
            colHFlag.ToolTip = "Отметка";
            colHType.Content = "✉";
            colHType.ToolTip = "Прочитано";
            // This symbol lies outside the Basic Multilingual Plane, so the C# string holds it as
            // a surrogate pair of two UTF-16 chars. It displays only if the header font or a
            // fallback font has the glyph.
            colHAtt.Content = "📎";
            colHAtt.ToolTip = "Вложения";
            colHFrom.Content = "От";
            colHTo.Content = "Кому";
            colHSubject.Content = "Тема";
            colHFile.Content = "Файл";
            colHReceived.Content = "Получено";
            colHFSize.Content = "Размер";
            colHMailBox.Content = "Ящик";
            colHFolderName.Content = "Папка";

            // Mail list menu
            mcOpenMail.Header = "Открыть";
            mcReply.Header = "Ответить";
            mcReplyAll.Header = "Ответить всем";
            mcForward.Header = "Переслать";
            mcRedirect2.Header = "Перенаправить";
            mcRename.Header = "Изменить тему";
            mcSearchMails2.Header = "Письма контакта";
            mcSearchMails.Header = "Найти письма контакта";
            mcMoveToFolder.Header = "Переместить в папку...";
            mcPrint.Header = "Печать";
            mcDelete.Header = "Удалить";
            mcSave.Header = "Сохранить";
            mcSaveContact.Header = "В адресную книгу";
            mcSaveAttachments.Header = "Сохранить вложения";
            mcMailHeader.Header = "Заголовок";
            mcMarkAs.Header = "Отметить как";
            ((MenuItem)mcMarkAs.Items[0]).Header = "Прочитанное";
            ((MenuItem)mcMarkAs.Items[1]).Header = "Непрочитанное";
            // These two named entries are set between the positional lines for mcMarkAs.Items[1]
            // and Items[4]. Indices 2 and 3 get no caption by position here, and the cast on
            // Items[5] needs mcMarkAs to hold at least six items.
            mcSpam.Header = "Спам";
            mcNotSpam.Header = "Не спам";
            ((MenuItem)mcMarkAs.Items[4]).Header = "Важное";
            ((MenuItem)mcMarkAs.Items[5]).Header = "Обычное";
            mcSelectAll.Header = "Выделить все";
            mcCheckFields.Header = "Поля списка...";

            // Reading pane
            capAttOpenAll.Text = "Открыть все";
            // These captions go through Text rather than Content, so the elements assigned here
            // must expose a Text property.
            capAttSaveAll.Text = "Сохранить все";
            capAttPrintAll.Text = "Печать всех";
            QuickReply.Content = "Ответить";
            // VoiceReply gets only a ToolTip and no Content here, the same treatment as the
            // icon-only places.
            VoiceReply.ToolTip = "Голосовой ответ";

            // Contacts view and its menu
            ((dp.RibbonButton)ContactsHeader.Children[2]).ToolTip = "Список";
            ((dp.RibbonButton)ContactsHeader.Children[3]).ToolTip = "Плитка";
            ((MenuItem)ContactContextMenu.Items[0]).Header = "Написать письмо";
            ((MenuItem)ContactContextMenu.Items[1]).Header = "Письма контакта";
            ((MenuItem)ContactContextMenu.Items[2]).Header = "Новый контакт";
            ((MenuItem)ContactContextMenu.Items[3]).Header = "Удалить";
            ((MenuItem)ContactContextMenu.Items[4]).Header = "Выделить все";
            ((MenuItem)ContactContextMenu.Items[5]).Header = "Письмо группе";
            ((MenuItem)ContactContextMenu.Items[6]).Header = "Найти письма контакта";
            // The rest of ContactContextMenu is captioned by position, and index 7 is not touched
            // by index. An entry added before index 8 moves "Открыть контакт" onto another item,
            // and the cast needs at least nine items.
            mContactsCerts.Header = "Сертификат";
            ((MenuItem)ContactContextMenu.Items[8]).Header = "Открыть контакт";

            // Quick-access bar: icons only, the text is the ToolTip (mHelp has no icon).
            Bsendreceive.ToolTip = "Принять и отправить";
            // The tNew button shows no text, so its caption is the ToolTip. The entries in its
            // drop-down list still show Header text.
            tNew.ToolTip = "Создать";
            tNewMessage.Header = "Новое письмо";
            tNewMessageText.Header = "Текстовое письмо";
            tNewMessageWord.Header = "Письмо в Word";
            tNewContact.Header = "Новый контакт";
            // A literal "?" serves as the visible face here, and the word itself goes into the
            // ToolTip.
            mHelp.Content = "?";
            mHelp.ToolTip = "Справка";
        }
    }
}
