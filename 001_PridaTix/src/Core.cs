/*
 * Static string helpers: trimming spaces and line breaks, cutting out a value between two markers,
 * counting Cyrillic letters, and turning a mailbox name into a capitalised display name. Each
 * returns an empty string or zero on empty input, and the string helpers catch exceptions and
 * return a fallback value instead of throwing.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using System.Windows;
using System.Text.RegularExpressions;

namespace PridaTix
{
    public class Core
    {
        // Удаление пробелов из строки + Trim(new char[] { ' ', '\r', '\n' }).
        public static string RemoveSpaces(string intext)
        {
            if (string.IsNullOrEmpty(intext))
                return "";

            string text = intext;
            try
            {
                char[] charsToTrim = { ' ' }; // символы для удаления
                // Trimming repeats until a pass changes nothing; for " \r\n abc \n" the result is
                // "abc".
                do
                {
                    intext = text;
                    text = text.Trim(new char[] { '\r', '\n' }).TrimStart(charsToTrim).TrimEnd(charsToTrim).Trim();
                }
                while (text != intext);
            }
            catch
            {
                // On an exception, the value from before the failing pass is returned.
                text = intext;
            }
            return text;
        }


        // Получить параметр из строки.
        public static string GetTextParam(string text, string begin, string end)
        {
            string result = "";
            try
            {
                if (!string.IsNullOrEmpty(text))
                {
                    int index = text.IndexOf(begin);
                    if (index >= 0)
                    {
                        string t = text.Substring(index + begin.Length);
                        index = t.IndexOf(end);
                        // For text "id=42;x", begin "id=" and end ";", t is "42;x" and index 2
                        // gives "42"; an end found right after begin (index 0), or not found at
                        // all, yields "", as does any exception.
                        if (index > 0)
                        {
                            result = t.Substring(0, index);
                        }
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        // Считает кол-во русских букв.
        public static int CountRusCharsInString(string s)
        {
            int nRusChars = 0;

            if (!string.IsNullOrEmpty(s))
            {
                for (int i = 0; i < s.Length; i++)
                {
                    // Each character is tested alone against the range а–я with IgnoreCase, so
                    // upper-case letters count too; ё lies outside that range.
                    if (Regex.IsMatch(s[i].ToString(), "[а-я]$", RegexOptions.IgnoreCase))
                    {
                        nRusChars++;
                    }
                }
            }
            return nRusChars;
        }


        // Из имени почтового ящика вида имя.фамилия@домен сделать "Имя Фамилия"
        public static string EmailToUserName(string email)
        {
            string userName = "";

            try
            {
                if (!string.IsNullOrEmpty(email))
                {
                    int i = email.IndexOf("@");
                    // Without "@", IndexOf returns -1, Substring throws, and the catch leaves "".
                    // Hyphens, underscores and dots become spaces.
                    userName = RemoveSpaces(email.Substring(0, i).Replace("-", " ").Replace("_", " ").Replace(".", " "));
                    if (!string.IsNullOrEmpty(userName))
                    {
                        StringBuilder b = new StringBuilder();
                        for(int j=0; j<userName.Length; j++)
                        {
                            if (j == 0)
                            {
                                b.Append(userName.Substring(j,1).ToUpper());
                            }
                            else
                            {
                                // Only the first character and each character after a space are
                                // upper-cased, and the rest keep their case, so "first.last@host"
                                // becomes "First Last".
                                if (userName.Substring(j - 1, 1) == " ")
                                {
                                    b.Append(userName.Substring(j, 1).ToUpper());
                                }
                                else
                                {
                                    b.Append(userName.Substring(j, 1));
                                }
                            }
                        }
                        userName = b.ToString();
                    }
                }
            }
            catch
            {
            }

            return userName;
        }
    }
}
