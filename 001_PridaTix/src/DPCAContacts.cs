/*
 * Turns the address book file into a DataTable by scanning its bytes once as a small state
 * machine. The constructor only stores the path and checks that the file exists; ReadBookItem does
 * the work and must be called before adr_book is filled. Inside an entry, each EODATA mark closes
 * the next field in the order name, keyID, email, comment. EOITEM stores the entry with its
 * nesting depth, and SOLIST/EOLIST raise or lower that depth. Both methods report through error
 * and err_soob, and ReadBookItem also returns err_soob, which is empty on success.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Resources;
using System.Data ; 
using System.Xml.Serialization;

using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Interop;
using Microsoft.Win32;

namespace PridaTix
{
	/// <summary>
	/// Parses the ZenrenixCA address book. Printable text is Windows-1251, and bytes 16 to 31 act as
	/// control marks rather than characters.
	/// </summary>
	public class DPCAContacts
	{
		/// <summary>
		/// Field order inside an entry; phase walks from 0 to 4 as each EODATA mark closes a field,
		/// and at end further fields are not stored.
		/// </summary>
		const int nickname=0;
		const int keyID=1;
		const int address=2;
		const int comment=3;
		const int end=4;


		/// <summary>
		/// Control marks checked byte by byte in ReadBookItem; SL_R and SL_N are dropped from the
		/// text and SL_KAV becomes a double quote.
		/// </summary>
		const byte SL_R =16;		//SL_R
		const byte SL_N =17;		//SL_N
		const byte SL_KAV =18;		//SL_KAV
		/// <summary>
		/// SOLIST and EOLIST bracket a nested list; the count of open lists goes into each entry's
		/// parent column.
		/// </summary>
		const byte SOLIST =28;		//бод лист
		const byte EOLIST =29;		//еод лист
		const byte EOITEM =30;
		const byte EODATA =31;

		/// <summary>
		/// Status codes: 5 file missing at construction, 6 file missing at read time, 7 read
		/// failure, 8 decode failure, 0 otherwise.
		/// </summary>
		public int error;
		public string err_soob;

		string path_book;
		public DataTable adr_book;

////////////////////////////////////////////////////////////////
		//конструктор
		public DPCAContacts(string init_path_book)
		{
			error=0;
			path_book=init_path_book;

			// Error 5 only informs the caller; ReadBookItem resets error and checks the file again
			// on its own.
			if(!App.SafeFileExists(path_book)) 
			{
				error=5; err_soob="Не найден файл адресной книги ZenrenixCA.";
				return;
			}
		}



        ////////////////////////////////////////////////////////////////
        //Читает файл адресной книги и переводит его в фомат таблицы
        public string ReadBookItem()
        {
            err_soob = "";

            Encoding w1251 = Encoding.GetEncoding(1251);

            // Parsing starts in the name field of the first entry.
            int phase = nickname;
            error = 0;

            if (!App.SafeFileExists(path_book))
            {
                error = 6; err_soob = "Ошибка чтения адресной книги ZenrenixCA."; return err_soob;
            }

            StringBuilder onestr = new StringBuilder("");

            //читаем файл адресной книги
            byte[] bookBytes;
            try
            {
                bookBytes = File.ReadAllBytes(path_book);
            }
            catch (Exception er)
            {
                error = 7; err_soob = er.Message + "\r\nОшибка чтения адресной книги ZenrenixCA."; return err_soob;
            }

            //decode байтов в символы

            char[] bookChars;
            try
            {
                // Windows-1251 maps one byte to one char, so bookChars[n] lines up with bookBytes[n] in
                // the loop below.
                bookChars = w1251.GetChars(bookBytes);
            }
            catch (Exception er)
            {
                error = 8; err_soob = er.Message + "\r\nОшибка декодирования адресной книги ZenrenixCA."; return err_soob;
            }

            int n = 0;
            int level = 0;
            // Rebuilt on each call, so a second call replaces the previous table rather than
            // appending to it.
            adr_book = new DataTable("AdderssBook");

            DataColumn dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "name";
            adr_book.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "email";
            adr_book.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "comment";
            adr_book.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "keyID";
            adr_book.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "parent";
            adr_book.Columns.Add(dataColumn);


            onestr = new StringBuilder("");

            // The row being filled; fields are written into it as they close, and it joins the
            // table only at EOITEM.
            DataRow drow = adr_book.NewRow();

            // Example: the bytes "Ann",31,"K1",31,"a@b",31,"hi",31,30 outside any list give one
            // row with name Ann, keyID K1, email a@b, comment hi and parent 0.
            for (n = 0; n < bookBytes.Length; n++)
            {
                switch (bookBytes[n])
                {
                    case SL_R:
                        {
                            break;
                        }
                    case SL_N:
                        {
                            break;
                        }
                    case SL_KAV:
                        {
                            // 0x22 is the double-quote character.
                            onestr.Append((char)0x22);
                            break;
                        }
                    case SOLIST:
                        {
                            // Entries stored after this mark get a larger parent value until the
                            // matching EOLIST. Example: SOLIST, SOLIST, entry, EOLIST, entry gives
                            // parent 2 and then 1.
                            level++;
                            break;
                        }
                    case EOLIST:
                        {
                            level--;
                            break;
                        }
                    case EOITEM:
                        {
                            // Resets phase and buffer for the next entry; any text still in the
                            // buffer, such as text after the comment field, is discarded here.
                            phase = nickname;
                            // The int depth is stored in a string column, so it reads back as text
                            // such as "1".
                            drow["parent"] = level;
                            adr_book.Rows.Add(drow);
                            drow = adr_book.NewRow();
                            onestr = new StringBuilder("");
                            break;
                        }
                    case EODATA:
                        {
                            {
                                // Each EODATA stores the buffered text in the column for the
                                // current phase and advances. Once phase is end, no case matches
                                // and the buffer keeps growing until EOITEM clears it.
                                switch (phase)
                                {
                                    case nickname:
                                        {
                                            drow["name"] = onestr.ToString();
                                            phase = keyID;
                                            onestr = new StringBuilder("");
                                            break;
                                        }
                                    case keyID:
                                        {
                                            drow["keyID"] = onestr.ToString();
                                            phase = address;
                                            onestr = new StringBuilder("");
                                            break;
                                        }
                                    case address:
                                        {
                                            drow["email"] = onestr.ToString();
                                            phase = comment;
                                            onestr = new StringBuilder("");
                                            break;
                                        }
                                    case comment:
                                        {
                                            drow["comment"] = onestr.ToString();
                                            phase = end;
                                            onestr = new StringBuilder("");
                                            break;
                                        }
                                }

                                // This break leaves the outer switch, so an EODATA byte is never
                                // appended as text.
                                break;
                            }
                        }
                    // Any other byte, including other values below 32, is appended as its decoded
                    // character.
                    default: { onestr.Append(bookChars[n]); break; }
                }
            }

            // Bytes after the last EOITEM never become a row. An empty string here means success.
            return err_soob;
        }
	}
}
