/*
 * Reads the items of the default Outlook Contacts folder through COM automation into a DataTable
 * of eleven string columns, all inside the constructor. Callers construct the object and then
 * check error: 0 means rez holds one row per contact that was read, and 1 means err_soob holds the
 * message. If Outlook, its MAPI namespace or the contacts folder can't be reached, the constructor
 * returns before rez is created, so rez stays null. A failure on a single contact sets error but
 * the remaining contacts are still read, so error 1 can come with a partly filled rez.
 */
using System;
using System.Data;

namespace PridaTix
{
    class ConvOutlookContact
    {
        /// <summary>
        /// Status: 0 on success and 1 after any failure below; once set to 1 it is never put back
        /// to 0 within the constructor.
        /// </summary>
        public int error;
        /// <summary>
        /// Message for the latest failure; a later failure overwrites an earlier one.
        /// </summary>
        public string err_soob;

        private Microsoft.Office.Interop.Outlook.Application objOutlook;
        private Microsoft.Office.Interop.Outlook.NameSpace objNamespace;
        private Microsoft.Office.Interop.Outlook.MAPIFolder objFolder;
        /// <summary>
        /// Result table; it stays null when the constructor returns before building it.
        /// </summary>
        public DataTable rez;

        public ConvOutlookContact()
        {
            error = 0;

            // Creates the COM object for the given class ID and casts it to the Outlook
            // Application interface; the cast throws if the object doesn't support that interface.
            objOutlook = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));
            if (objOutlook == null)
            { error = 1; err_soob = "Ошибка доступа к компонентам Microsoft Outlook."; return; }

            // Contacts are reached through the MAPI namespace, and its default Contacts folder is
            // fetched next.
            objNamespace = objOutlook.GetNamespace("MAPI");
            if (objNamespace == null)
            { error = 1; err_soob = "Ошибка доступа к компонентам Microsoft Outlook."; return; }


            objFolder = objNamespace.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderContacts);
            if (objFolder == null)
            { error = 1; err_soob = "Ошибка доступа к контактам Microsoft Outlook"; return; }

            // Создаём структуру выходного набора
            rez = new DataTable("OutlookContacts");
            // Every column is a string, and the loop below writes "" rather than DBNull for
            // missing values, so each cell can be read as a string.
            DataColumn dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "FirstName";
            rez.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "LastName";
            rez.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "FullName";
            rez.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "CompanyName";
            rez.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "Email";
            rez.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "Department";
            rez.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "HomeAddress";
            rez.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "HomePhone";
            rez.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "WorkPhone";
            rez.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "MobilePhone";
            rez.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "Sertificate";
            rez.Columns.Add(dataColumn);


            try
            {
                DataRow drow;
                // Restrict keeps only items whose message class is IPM.Contact, so other item
                // types in the folder don't reach the ContactItem cast in the foreach.
                string ss = "[MessageClass] = \"IPM.Contact\"";
                foreach (Microsoft.Office.Interop.Outlook.ContactItem onecontact in objFolder.Items.Restrict(ss))
                {
                    // A failure while reading one contact drops only that row, and the loop
                    // carries on with the next contact.
                    try
                    {
                        drow = rez.NewRow();

                        if (onecontact.FirstName != null) drow["FirstName"] = onecontact.FirstName;
                        else drow["FirstName"] = "";
                        if (onecontact.LastName != null) drow["LastName"] = onecontact.LastName;
                        else drow["LastName"] = "";
                        if (onecontact.FullName != null) drow["FullName"] = onecontact.FullName;
                        else drow["FullName"] = "";
                        if (onecontact.CompanyName != null) drow["CompanyName"] = onecontact.CompanyName;
                        else drow["CompanyName"] = "";
                        string em = "";
                        if (!string.IsNullOrEmpty(onecontact.Email1Address))
                            if (onecontact.Email1Address.IndexOf("@") > 0)
                            {
                                // The separator is added only after an earlier address was kept,
                                // so the result never starts with "; ".
                                if (!string.IsNullOrEmpty(em)) em += "; ";
                                em += onecontact.Email1Address;
                            }
                        if (!string.IsNullOrEmpty(onecontact.Email2Address))
                            if (onecontact.Email2Address.IndexOf("@") > 0)
                            {
                                if (!string.IsNullOrEmpty(em)) em += "; ";
                                em += onecontact.Email2Address;
                            }
                        if (!string.IsNullOrEmpty(onecontact.Email3Address))
                            if (onecontact.Email3Address.IndexOf("@") > 0)
                            {
                                if (!string.IsNullOrEmpty(em)) em += "; ";
                                em += onecontact.Email3Address;
                            }
                        drow["Email"] = em;
                        if (onecontact.Department != null) drow["Department"] = onecontact.Department;
                        else drow["Department"] = "";
                        if (onecontact.HomeAddress != null) drow["HomeAddress"] = onecontact.HomeAddress;
                        else drow["HomeAddress"] = "";
                        if (onecontact.HomeTelephoneNumber != null) drow["HomePhone"] = onecontact.HomeTelephoneNumber;
                        else drow["HomePhone"] = "";
                        if (onecontact.BusinessTelephoneNumber != null) drow["WorkPhone"] = onecontact.BusinessTelephoneNumber;
                        else drow["WorkPhone"] = "";
                        if (onecontact.MobileTelephoneNumber != null) drow["MobilePhone"] = onecontact.MobileTelephoneNumber;
                        else drow["MobilePhone"] = "";
                        if (onecontact.UserCertificate != null) drow["Sertificate"] = onecontact.UserCertificate;
                        else drow["Sertificate"] = "";

                        // The row joins rez only after every field was set; if a property read
                        // threw, this line is skipped.
                        rez.Rows.Add(drow);
                    }
                    catch (Exception er2)
                    {
                        error = 1; err_soob = "Ошибка чтения контактов Outlook: " + er2.ToString();
                    }
                }
            }
            catch (Exception er)
            {
                // Reached when getting or enumerating the folder's items fails; rows added before
                // the failure stay in rez.
                error = 1;
                err_soob = "Ошибка доступа к контактам Outlook: " + er.ToString();
            }


            // Drops the references to the Outlook objects once the table is filled; rez itself
            // holds only strings.
            objOutlook = null;
            objNamespace = null;
            objFolder = null;
        }
    }
}
