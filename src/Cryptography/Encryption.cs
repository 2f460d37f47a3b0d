/*
 * Computes MD5 hashes of strings and uses them to check a user's password, or checks an
 * application version against a SQL Server database. A hash comes out either as the raw hash bytes
 * decoded as UTF-8 (GetHash) or as comma-separated decimal byte values (GetHashNumber).
 * GetHashNumberToString turns the numeric form back into the decoded form so the two can be
 * compared. Every public method is gated by the process flag, which only Inti can set; until then
 * each call shows a message box and returns an empty string or false. Database and parse errors
 * are shown in a message box and reported as false.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Data;
using System.Runtime.InteropServices;

namespace Cryptography
{
    /// <summary>
    ///ايجاد الگوريتم MD-5 براي رمز کردن رمز هاي عبور
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]		
    public class Encryption
    {
        /// <summary>
        /// Inti compares its key with this value using ordinal String.Equals, so case and
        /// whitespace must match exactly.
        /// </summary>
        string Constkey = "YOUR_ACCESS_KEY";
        /// <summary>
        /// Starts false, so every gated method refuses until Inti succeeds; a later Inti with a
        /// different key turns it off again.
        /// </summary>
        bool process = false;
        string msgAuthenticate = " No Authenticate ...";

        public void Inti(string key)
        {
            if (String.Equals(Constkey, key))
                process = true;
            else
                process = false;
        }

        /// <summary>
        /// ايجاد رمز كاراکتر با استفاده از الگوريتم MD-5
        /// </summary>
        public string GetHash(string str)
        {
            // Without a prior successful Inti, this shows a message and returns an empty string
            // rather than throwing.
            if (!process)
            {
                MessageBox.Show(msgAuthenticate);
                return "";
            }
            else
            {
                UTF8Encoding UE = new UTF8Encoding();
                Byte[] arrByte = UE.GetBytes(str);
                Byte[] arrEncryption;
                MD5 md5 = new MD5CryptoServiceProvider();
                arrEncryption = md5.ComputeHash(arrByte);
                // The 16 hash bytes are decoded with the same UTF8Encoding that
                // GetHashNumberToString uses, so both produce the same string for the same hash.
                return UE.GetString(arrEncryption);
            }
        }

        /// <summary>
        ///ايجاد رمز عددي با استفاده از الگوريتم MD-5
        /// </summary>
        public string GetHashNumber(string str)
        {
            if (!process)
            {
                MessageBox.Show(msgAuthenticate);
                return "";
            }
            else
            {
                UTF8Encoding UE = new UTF8Encoding();
                Byte[] arrByte = UE.GetBytes(str);
                Byte[] arrEncryption;
                MD5 md5 = new MD5CryptoServiceProvider();
                arrEncryption = md5.ComputeHash(arrByte);
                String output = "";

                // Each byte is written as a decimal number from 0 to 255 followed by a comma, then
                // the final comma is trimmed: bytes {12, 255, 3} give "12,255,3". An MD5 hash is
                // always 16 bytes, so the output is never empty here.
                foreach (Byte b in arrEncryption)
                    output = output + b.ToString() + ",";
                // حذف آخرين کاراکتر
                if (output != "")
                    output = output.Substring(0, output.Length - 1);
                return output;
            }
        }

        /// <summary>
        /// Reverses GetHashNumber. "12,255,3" is split into bytes and decoded as UTF-8, which gives
        /// the string GetHash would return for the same input.
        /// </summary>
        private string GetHashNumberToString(string str)
        {
            if (!process)
            {
                MessageBox.Show(msgAuthenticate);
                return "";
            }
            else
            {
                string[] arrSTR = str.Split(",".ToCharArray());
                Byte[] arrByte = new Byte[arrSTR.Length];
                int idx = 0;
                foreach (string s in arrSTR)
                {
                    // An empty, non-numeric or over-255 item makes Convert.ToByte throw. An empty
                    // input string splits into one empty item, so it also throws, and the
                    // Authenticate callers catch this and return false.
                    arrByte.SetValue(Convert.ToByte(s), idx);
                    idx++;
                }
                UTF8Encoding UE = new UTF8Encoding();
                return UE.GetString(arrByte);
            }
        }

        // توجه: رمز ورود قبلا با الگوريتم ام دي فايو به اعداد تبديل شده است
        /// <summary>
        ///بررسي صحت عملکرد ورود کاربر به سيستم از طريق مقايسه رمز هاي عبور
        /// </summary>
        public Boolean Authenticate(string Server, string Sqluid, string Sqlpwd,
                                    string userid, string password_HashNumber)
        {
            if (!process)
            {
                MessageBox.Show(msgAuthenticate);
                return false;
            }
            else
                try
                {
                    string Password;
                    // The connection is left closed because Fill opens and closes it on its own.
                    SqlConnection SqlConnection1 = new SqlConnection();
                    SqlDataAdapter SqlDataAdapter1 = new SqlDataAdapter(
                        "select PapPassword from Common..___uUsers where userID = @userID", SqlConnection1);
                    // A null userid is sent as DBNull, which matches no row, so the method returns
                    // false.
                    SqlDataAdapter1.SelectCommand.Parameters.AddWithValue("@userID", (object)userid ?? DBNull.Value);
                    DataTable tblTemp = new DataTable();

                    // The connection string only has to be set before Fill runs, not before the
                    // adapter is built.
                    SqlConnection1.ConnectionString = "Server = " + Server + ";Database = Common" +
                                        ";UId = " + Sqluid + ";PWD = " + Sqlpwd;
                    SqlDataAdapter1.Fill(tblTemp);
                    // Only the first returned row is used.
                    if (tblTemp.Rows.Count != 0)
                    {
                        Password = tblTemp.Rows[0]["PapPassword"].ToString();
                        // The stored PapPassword must be in the decoded form GetHash returns, not
                        // the comma-separated form. It is then compared with the caller's numeric
                        // hash after converting it back.
                        return Compare(Password,
                                    GetHashNumberToString(password_HashNumber));
                    }
                    else return false;
                }
                catch (Exception expc)
                {
                    MessageBox.Show(expc.Message);
                    return false;
                }
        }

        /// <summary>
        /// Works like the overload above, but the caller supplies the query. It must return a
        /// column named PapPassword, otherwise the row indexer throws and the method returns false.
        /// </summary>
        public Boolean Authenticate(string Server, string Sqluid, string Sqlpwd,
                                    string userid, string password_HashNumber, string sqlselect)
        {
            if (!process)
            {
                MessageBox.Show(msgAuthenticate);
                return false;
            }
            else
                try
                {
                    string Password;
                    SqlConnection SqlConnection1 = new SqlConnection();
                    SqlDataAdapter SqlDataAdapter1 = new SqlDataAdapter(
                        sqlselect, SqlConnection1);
                    DataTable tblTemp = new DataTable();

                    SqlConnection1.ConnectionString = "Server = " + Server + ";Database = Common" +
                                        ";UId = " + Sqluid + ";PWD = " + Sqlpwd;
                    SqlDataAdapter1.Fill(tblTemp);
                    if (tblTemp.Rows.Count != 0)
                    {
                        Password = tblTemp.Rows[0]["PapPassword"].ToString();
                        return Compare(Password,
                                    GetHashNumberToString(password_HashNumber));
                    }
                    else return false;
                }
                catch (Exception expc)
                {
                    MessageBox.Show(expc.Message);
                    return false;
                }
        }

        /// <summary>
        /// Needs no database: compares a GetHash-form string directly with the decoded comma list.
        /// </summary>
        public Boolean Authenticate(string password_Hash, string password_HashNumber)
        {
            if (!process)
            {
                MessageBox.Show(msgAuthenticate);
                return false;
            }
            else
                try
                {
                    return Compare(password_Hash,
                                GetHashNumberToString(password_HashNumber));
                }
                catch (Exception expc)
                {
                    MessageBox.Show(expc.Message);
                    return false;
                }
        }

        private Boolean Compare(string str1, string str2)
        {
            // This is an ordinal, case-sensitive comparison, and two nulls count as equal.
            return String.Equals(str1, str2);
        }

        ///<summary>
        /// تابعي براي چک کردن نسخه برنامه با نسخه مجاز سيستم
        ///</summary>
        public Boolean CheckVersion(string Server, string Sqluid, string Sqlpwd,
                                string strSystemLocation, string strVersion)
        {
            if (!process)
            {
                MessageBox.Show(msgAuthenticate);
                return false;
            }
            else
                try
                {
                    // strVersion needs at least three dot-separated numeric parts, otherwise
                    // indexing or conversion throws and false is returned. Each part is padded to
                    // three digits: "1.2.15" becomes "001002015".
                    string[] arrVersion = strVersion.Split(".".ToCharArray());
                    string CurrentVer = Convert.ToDouble(arrVersion[0]).ToString("000") +
                                        Convert.ToDouble(arrVersion[1]).ToString("000") +
                                        Convert.ToDouble(arrVersion[2]).ToString("000");
                    // مربوط به شماره نسخه مجاز سمت سرويس گير می باشد
                    SqlConnection InfoBase = new SqlConnection();
                    SqlCommand SqlCommand1;
                    SqlDataAdapter SqlDataAdapter1;
                    string permittedVersion, msg;

                    InfoBase.ConnectionString = " Server = " + Server + ";Database = Common" +
                                        ";UId = " + Sqluid + ";PWD = " + Sqlpwd +
                                        ";database=common";
                    // The connection is opened explicitly because ExecuteNonQuery, unlike Fill,
                    // needs an open connection.
                    InfoBase.Open();
                    SqlCommand1 = new SqlCommand("_sp_GetSystemLocation_Version", InfoBase);
                    SqlCommand1.CommandType = CommandType.StoredProcedure;
                    SqlCommand1.Parameters.AddWithValue("@SystemLocationSN", strSystemLocation);
                    // This output parameter returns the permitted version as one integer in the
                    // same packed form as CurrentVer.
                    SqlCommand1.Parameters.Add("@SystemLocationNO", SqlDbType.BigInt);
                    SqlCommand1.Parameters["@SystemLocationNO"].Direction = ParameterDirection.Output;

                    SqlDataAdapter1 = new SqlDataAdapter(SqlCommand1);

                    SqlCommand1.ExecuteNonQuery();
                    // If the procedure leaves the output as DBNull, Convert.ToInt64 throws and the
                    // method returns false.
                    permittedVersion = Convert.ToInt64(SqlCommand1.Parameters["@SystemLocationNO"].Value).ToString("000000000");
                    // The packed current version may be up to 2 below the permitted one. With
                    // 001002015 permitted, 001002013 passes and 001002012 fails.
                    if (Convert.ToInt64(CurrentVer) - Convert.ToInt64(permittedVersion) >= -2)
                        return true;
                    else
                    {
                        msg = ".نسخه برنامه شما قديمي است" + "\n";
                        msg = msg + ".لطفاً با واحد پشتيباني شركت fenrilia تماس حاصل فرماييد" + "\n";
                        // Adds a separator line of 78 dashes after the text.
                        msg = msg.PadRight(msg.Length + 78, '-') + "\n";
                        // The "N" format adds group separators and decimals, shaped by the current
                        // culture.
                        msg = msg + " نسخه فعلي: " + Convert.ToInt64(CurrentVer).ToString("N") + "\n";
                        msg = msg + " نسخه مجاز : " + Convert.ToInt64(permittedVersion).ToString("N") + "\n" + "\r\n";
                        // RtlReading lays out the right-to-left message text correctly.
                        MessageBox.Show(null, msg, "كنترل نسخه برنامه",
                                MessageBoxButtons.OK, MessageBoxIcon.Error,
                                MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
                        return false;
                    }
                }
                catch (Exception expc)
                {
                    MessageBox.Show(expc.Message);
                    return false;
                }
        }
    }
}
