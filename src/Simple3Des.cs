/*
 * Queues outgoing SMS messages for a separate sender by inserting them into a SQL Server pending
 * table through a SOAP web method. Settings are read from an INI file and decrypted with
 * Simple3Des, whose key comes from a hash of a passphrase held in the service class. SaveToDB
 * checks an optional shared secret and an optional caller IP list, and raises priority when the
 * message contains any listed keyword. It then calls the InsertPending procedure and returns an
 * XML reply with an ok status and pending id, or a fail status and 0 on any error.
 */
#define TRACE
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Web.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Runtime.Serialization.Json;
namespace SolteRex
{
    /// <summary>
    /// Wraps one TripleDES provider whose key and IV are fixed at construction, so EncryptData and
    /// DecryptData round-trip only for instances built from the same passphrase.
    /// </summary>
    public sealed class Simple3Des
    {
        private TripleDESCryptoServiceProvider TripleDes = new TripleDESCryptoServiceProvider();


        /// <summary>
        /// The key and IV are derived deterministically from strings, so equal passphrases always
        /// yield equal keys and equal ciphertexts for equal plaintexts.
        /// </summary>
        public Simple3Des(string key)
        {
            //Initialize the crypto provider.
            TripleDes.Key = TruncateHash(key, TripleDes.KeySize/8);
            TripleDes.IV = TruncateHash("", TripleDes.BlockSize/8);
        }

        /// <summary>
        /// Hashes the UTF-16 bytes of the string with SHA-1, which gives 20 bytes, then resizes the
        /// hash to the requested length.
        /// </summary>
        private byte[] TruncateHash(string key, int length)
        {
            //Initialize the crypto provider.
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();

            //Compute the hash value from the passed string.
            byte[] keyBytes = Encoding.Unicode.GetBytes(key);
            byte[] hash = sha1.ComputeHash(keyBytes);

            // Array.Resize truncates or pads with zero bytes; a 24-byte key (KeySize 192 / 8)
            // keeps all 20 hash bytes and gains 4 zeros, while an 8-byte IV keeps only the first
            // 8.
            Array.Resize(ref hash, length);
            return hash;
        }

        /// <summary>
        /// UTF-16 makes each character two bytes, so "abc" becomes 6 bytes, is padded to one 8-byte
        /// block and returns as 12 Base64 characters.
        /// </summary>
        public string EncryptData(string plaintext)
        {
            //Convert the plaintext string to a byte array.
            byte[] plaintextBytes = Encoding.Unicode.GetBytes(plaintext);

            //Create the stream.
            MemoryStream ms = new MemoryStream();
            //Create the encoder to write to the stream.
            CryptoStream encStream = new CryptoStream(ms, TripleDes.CreateEncryptor(), CryptoStreamMode.Write);

            //Use the crypto stream to write the byte array to the stream.
            encStream.Write(plaintextBytes, 0, plaintextBytes.Length);
            // FlushFinalBlock writes the padded last block; without it the short final block would
            // never reach the memory stream.
            encStream.FlushFinalBlock();

            //Convert the encrypted stream to a printable string.
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Must be given Base64 output of EncryptData from an instance with the same key; invalid
        /// Base64 throws FormatException, and a wrong key or damaged data usually throws
        /// CryptographicException at the final block.
        /// </summary>
        public string DecryptData(string encryptedtext)
        {
            //Convert the encrypted text string to a byte array.
            byte[] encryptedBytes = Convert.FromBase64String(encryptedtext);

            //Create the stream.
            MemoryStream ms = new MemoryStream();
            //Create the decoder to write to the stream.
            CryptoStream decStream = new CryptoStream(ms, TripleDes.CreateDecryptor(), CryptoStreamMode.Write);

            //Use the crypto stream to write the byte array to the stream.
            decStream.Write(encryptedBytes, 0, encryptedBytes.Length);
            decStream.FlushFinalBlock();

            //Convert the plaintext stream to a string.
            return Encoding.Unicode.GetString(ms.ToArray());
        }
    }

    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.None)]
    [System.ComponentModel.ToolboxItem(false)]
    public class SMS : System.Web.Services.WebService
    {
        /// <summary>
        /// Passphrase from which every DecodeString call derives its 3DES key, so it must match the
        /// one used to encrypt the values in Startup.ini.
        /// </summary>
        private string PassToEncrypt = "CONFIG_PASSPHRASE_PLACEHOLDER";

        /// <summary>
        /// Exposed as the service's only SOAP operation; all work and error handling happen in
        /// SaveToDB, so callers always receive an XML string rather than a fault.
        /// </summary>
        [WebMethod]
        public string SendSMS(string SecretKey, string Mobile, string Message, string TransactionId, string TransactionDate)
        {
           
            return SaveToDB(SecretKey, Mobile, Message, TransactionId, TransactionDate);
           
        }
        private string SaveToDB(string SecretKey, string Mobile, string message,string TransactionId,string TransactionDate)
        {
            SqlConnection MyConnection = new SqlConnection();
            try
            {
                // The INI file is read on every call, so configuration changes apply to the next
                // request without a restart.
                IniFile objConfigIniFile = new IniFile(Server.MapPath("~/Startup.ini"));

                string en_info1 = objConfigIniFile.IniReadValue("info", "1"); //server name
                string en_info2 = objConfigIniFile.IniReadValue("info", "2"); // database
                string en_info3 = objConfigIniFile.IniReadValue("info", "3"); //user
                string en_info4 = objConfigIniFile.IniReadValue("info", "4"); //Password
                string en_info5 = objConfigIniFile.IniReadValue("info", "5"); // WhiteList
                string en_info8 = objConfigIniFile.IniReadValue("info", "8"); // WhiteIPs
                string en_info9 = objConfigIniFile.IniReadValue("info", "9"); // SecretKey

                // DecodeString returns an empty string when decryption fails, so an undecodable
                // value behaves like an empty one in the checks below.
                string servername = DecodeString(en_info1, PassToEncrypt);
                string database = DecodeString(en_info2, PassToEncrypt);
                string user = DecodeString(en_info3, PassToEncrypt);
                string pass = DecodeString(en_info4, PassToEncrypt);
                string WhiteList = DecodeString(en_info5, PassToEncrypt);
                string CallerIP = HttpContext.Current.Request.UserHostAddress;
                // Empty entries are dropped here so a trailing semicolon does not produce an empty
                // keyword, which Contains would match in every message.
                string[] WhiteList1 = WhiteList.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                int MsgPriority = 0;
                string WhiteIPsString= DecodeString(en_info8, PassToEncrypt);
                string[] WhiteIPs1 = WhiteIPsString.Split(';');
                bool IpFound = false;
                string WhiteSecretKey = DecodeString(en_info9, PassToEncrypt);

                // The check runs only when a secret is configured; comparison ignores case and
                // surrounding spaces, and a null SecretKey throws here and ends in the fail reply.
                if(WhiteSecretKey.Trim() != "" && WhiteSecretKey.ToUpper().Trim() != SecretKey.ToUpper().Trim())
                {
                    throw new Exception("Error in secret key");
                }

                // An empty IP setting allows any caller; otherwise the caller address must equal
                // one entry exactly, with no trimming or range matching.
                if(WhiteIPsString.Trim() != "")
                {
                    foreach(string IP in WhiteIPs1)
                    {
                        if (IP == CallerIP)
                        {
                            IpFound = true;
                            break;
                        }
                        
                    }
                    if (!IpFound) throw new Exception("Error in IP");
                }
                // Priority becomes 1 when the message contains any keyword regardless of case, so
                // with keywords "OTP;CODE" the text "your code is" is flagged.
                if (WhiteList.Trim() != "")
                {
                    foreach (string check in WhiteList1)
                    {
                        if (message.ToUpper().Contains(check.ToUpper()))
                        {
                            MsgPriority = 1;
                            break;
                        }

                    }
                }
                    MyConnection.ConnectionString = "Server=" + servername + ";Database=" + database + ";User Id=" + user + ";Password=" + pass + ";";
                MyConnection.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = MyConnection;
                cmd.CommandText = "InsertPending";
                cmd.CommandType =CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@CountSend", "0");
                cmd.Parameters.AddWithValue("@MSGText", message);
                cmd.Parameters.AddWithValue("@MobileNo", Mobile);
                cmd.Parameters.AddWithValue("@SaveDate", DateTime.Now);
                // Builds a 12-digit year, month, day, hour and minute string with zero padding, so
                // month 3 and minute 7 appear as "03" and "07".
                cmd.Parameters.AddWithValue("@IntSaveDate", DateTime.Now.Year.ToString("0000") + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + DateTime.Now.Hour.ToString("00") + DateTime.Now.Minute.ToString("00"));
                cmd.Parameters.AddWithValue("@TransactionId", TransactionId);
                cmd.Parameters.AddWithValue("@TransactionDate", TransactionDate);

                cmd.Parameters.AddWithValue("@MsgPriority", MsgPriority);
                
                // ExecuteScalar returns the first column of the first row from InsertPending; if
                // no row comes back, pendingId is null and ToString below throws into the fail
                // path.
                var pendingId = cmd.ExecuteScalar();


                XmlDocument doc2 = new XmlDocument();
                XmlDeclaration dec = doc2.CreateXmlDeclaration("1.0", "utf-8", null);
                // create a root element
                XmlElement root = doc2.CreateElement("Obsanex");
                // append the XML declaration to the document
                doc2.InsertBefore(dec, doc2.DocumentElement);
                //Append the child to the document.
                doc2.AppendChild(root);
                XmlElement statusNode = doc2.CreateElement("Status");
                XmlElement pendingIdNode = doc2.CreateElement("PendingId");
                

                // create the text node
                XmlText text1 = doc2.CreateTextNode("ok");
                statusNode.AppendChild(text1);

                XmlText text2 = doc2.CreateTextNode(pendingId.ToString());
                pendingIdNode.AppendChild(text2);

                root.AppendChild(statusNode);
                root.AppendChild(pendingIdNode);


                return doc2.OuterXml;
            }
            catch (Exception ex)
            {
                // Trace.Write compiles in only because TRACE is defined at the top of the file,
                // since its methods are conditional on that symbol.
                Trace.Write("Date = " + DateTime.Now.ToString() + Environment.NewLine + "Error occured =" + Environment.NewLine + ex.ToString() + Environment.NewLine + "++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++" + Environment.NewLine);

                // Stops IIS from replacing this response with its own custom error page, so the
                // caller still receives the XML fail reply.
                Context.Response.TrySkipIisCustomErrors = true;

                XmlDocument doc2 = new XmlDocument();
                XmlDeclaration dec = doc2.CreateXmlDeclaration("1.0", "utf-8", null);
                // create a root element
                XmlElement root = doc2.CreateElement("Obsanex");
                // append the XML declaration to the document
                doc2.InsertBefore(dec, doc2.DocumentElement);
                //Append the child to the document.
                doc2.AppendChild(root);
                XmlElement statusNode = doc2.CreateElement("Status");
                XmlElement pendingIdNode = doc2.CreateElement("PendingId");


                // create the text node
                XmlText text1 = doc2.CreateTextNode("fail");
                statusNode.AppendChild(text1);

                XmlText text2 = doc2.CreateTextNode("0");
                pendingIdNode.AppendChild(text2);

                root.AppendChild(statusNode);
                root.AppendChild(pendingIdNode);
                
                return doc2.OuterXml;
            }
            finally
            {
                // Runs on both paths; closing a connection that never opened is harmless, so a
                // failure before Open still reaches the reply.
                MyConnection.Close();
            }


        }
        /// <summary>
        /// Builds a new Simple3Des for every value, rehashing the passphrase each time.
        /// </summary>
        public string DecodeString(string TextToDecode,string Pass)
        {
            Simple3Des DE3DES = new Simple3Des(Pass);
            try
            {
                return DE3DES.DecryptData(TextToDecode);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return "";
            }
        }
        private string JSONSerialize(ClsSend objMsg)
        {
            MemoryStream stream1 = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ClsSend));
            ser.WriteObject(stream1, objMsg);
            // Rewinds the stream after the serializer leaves it at the end, so ReadToEnd returns
            // the whole JSON text.
            stream1.Position = 0;
            StreamReader sr = new StreamReader(stream1);
          
            return sr.ReadToEnd();
        }
    }

}
