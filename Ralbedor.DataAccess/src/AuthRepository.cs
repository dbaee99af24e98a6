/*
 * Persists authentication tokens and preference objects as files in the user's roaming
 * application-data folder, one file per kind of data. The authentication record is serialized to
 * JSON, encrypted with Triple DES and stored as Base64, and loading reverses those steps. The
 * three preference kinds are stored as plain JSON. Every public load or save catches any exception
 * and logs it as fatal, so callers get a default value instead of an exception: null for tokens, a
 * new object or empty list for preferences.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Ralbedor.Common;
using Ralbedor.DataAccess.Domain;

namespace Ralbedor.DataAccess
{
    public class AuthRepository
    {
        /// <summary>
        /// Files are named only, never given a path; each method combines a name with the
        /// ApplicationData folder.
        /// </summary>
        const string settingFileName = "ralbedor.word.settings";
        /// <summary>
        /// Encrypt and Decrypt share this key, so both must change together. Triple DES accepts
        /// only 16- or 24-byte keys. A different key makes an existing token file fail to decrypt,
        /// and GetAuthenticationResult then logs the error and returns null.
        /// </summary>
        const string Key = "KEY-PLACEHOLDER!";

        const string userFileName = "ralbedor.user.preferences.settings";
        const string templateFileName = "ralbedor.template.preferences.settings";
        const string valiFileName = "ralbedor.vali.preferences.settings";

        /// <summary>
        /// Returns null when the file is missing or when reading, Base64 decoding, decryption or
        /// JSON parsing fails.
        /// </summary>
        public Ralbedor.DataAccess.Domain.AuthenticationResult GetAuthenticationResult()
        {
            AuthenticationResult authenticationResult = null;
            try
            {
                string settingPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), settingFileName);
                if (File.Exists(settingPath))
                {
                    // These patterns are the two-character texts backslash-r and backslash-n, not
                    // real line breaks. They are removed before the text reaches
                    // Convert.FromBase64String in Decrypt.
                    string contents = File.ReadAllText(settingPath).Replace("\\r", "").Replace("\\n", "");
                    AuthInfo authInfo = JsonConvert.DeserializeObject<AuthInfo>(Decrypt(contents));

                    // Copies the nine fields from AuthInfo one by one. A field added to both types
                    // is lost here unless it is copied in this method and in
                    // AddOrUpdateAuthenticationInfo.
                    authenticationResult = new AuthenticationResult()
                    {
                        access_token = authInfo.access_token,
                        expires_in = authInfo.expires_in,
                        refresh_token = authInfo.refresh_token,
                        scope = authInfo.scope,
                        token_type = authInfo.token_type,
                        Created = authInfo.Created,
                        UserName = authInfo.UserName,
                        Domain = authInfo.Domain,
                        Key = authInfo.Key
                    };
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }

            return authenticationResult;
        }

        /// <summary>
        /// Always returns the argument it was given, whether or not the write succeeded. A null
        /// argument throws inside the try, is logged, and null comes back.
        /// </summary>
        public Ralbedor.DataAccess.Domain.AuthenticationResult AddOrUpdateAuthenticationInfo(Ralbedor.DataAccess.Domain.AuthenticationResult authenticationResult)
        {
            try
            {
                string settingPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), settingFileName);
                AuthInfo authInfo = new AuthInfo()
                {
                    access_token = authenticationResult.access_token,
                    expires_in = authenticationResult.expires_in,
                    refresh_token = authenticationResult.refresh_token,
                    scope = authenticationResult.scope,
                    token_type = authenticationResult.token_type,
                    Created = authenticationResult.Created,
                    UserName = authenticationResult.UserName,
                    Domain = authenticationResult.Domain,
                    Key = authenticationResult.Key
                };
                string contents = JsonConvert.SerializeObject(authInfo);
                var strWithEncryption = Encrypt(contents);
                // Overwrites the whole file, so the stored record is replaced and never merged
                // with the old one.
                File.WriteAllText(settingPath, strWithEncryption);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
            return authenticationResult;
        }

        /// <summary>
        /// Writes plain JSON; GetUserPreferences reads it back.
        /// </summary>
        public void SaveUserPreferences(UserPreferences _userPreferences)
        {
            try
            {
                string settingPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), userFileName);
                string contents = JsonConvert.SerializeObject(_userPreferences);
                File.WriteAllText(settingPath, contents);


            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// Falls back to a new UserPreferences when the file is missing or cannot be read or
        /// parsed.
        /// </summary>
        public UserPreferences GetUserPreferences()
        {
            UserPreferences userObj = new UserPreferences();
            try
            {
                string settingPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), userFileName);
                if (File.Exists(settingPath))
                {
                    string contents = File.ReadAllText(settingPath);
                    userObj = JsonConvert.DeserializeObject<UserPreferences>(contents);
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }

            return userObj;
        }

        /// <summary>
        /// Turns the UTF-8 bytes of the input into Triple DES ciphertext in ECB mode with PKCS7
        /// padding, then Base64-encodes it. Padding always fills the last 8-byte block. A 10-byte
        /// input becomes 16 bytes, which is 24 Base64 characters. An empty input becomes 8 bytes of
        /// padding, which is 12 characters.
        /// </summary>
        public string Encrypt(string input)
        {
            // Get the bytes of the string
            var bytesToBeEncrypted = Encoding.UTF8.GetBytes(input);
            var passwordBytes = Encoding.UTF8.GetBytes(Key);

            var provider = new TripleDESCryptoServiceProvider()
            {
                Key = passwordBytes,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };

            var encrypt = provider.CreateEncryptor();
            var encryptedBytes = encrypt.TransformFinalBlock(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
            provider.Clear();

            var result = Convert.ToBase64String(encryptedBytes, 0, encryptedBytes.Length);

            return result;
        }
        /// <summary>
        /// Decrypts the specified input.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        public string Decrypt(string input)
        {
            var inputArray = Convert.FromBase64String(input);

            var provider = new TripleDESCryptoServiceProvider
            {
                Key = Encoding.UTF8.GetBytes(Key),
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };
            var decrypt = provider.CreateDecryptor();
            var decryptedBytes = decrypt.TransformFinalBlock(inputArray, 0, inputArray.Length);
            provider.Clear();
            return Encoding.UTF8.GetString(decryptedBytes);
        }

        /// <summary>
        /// Returns an empty list when the file is missing or parsing fails.
        /// </summary>
        public List<TemplatePreferences> GetTemplatePreferences()
        {
            List<TemplatePreferences> list = new List<TemplatePreferences>();
            try
            {
                string settingPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), templateFileName);
                if (File.Exists(settingPath))
                {
                    list = JsonConvert.DeserializeObject<List<TemplatePreferences>>(File.ReadAllText(settingPath));
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }

            return list;
        }


        /// <summary>
        /// Changes the caller's list. Only the first entry named "Create New" is removed before
        /// saving, so that entry is not written to the file. FindIndex returns -1 when there is no
        /// such entry, and nothing is removed.
        /// </summary>
        public void SaveTemplatePreferences(List<TemplatePreferences> templateLists)
        {
            try
            {
                int createNewIndex = templateLists.FindIndex(x => { return x.TemplateName == "Create New"; });
                if (createNewIndex >= 0)
                    templateLists.RemoveAt(createNewIndex);
                string settingPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), templateFileName);
                string contents = JsonConvert.SerializeObject(templateLists);
                File.WriteAllText(settingPath, contents);


            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// Plain JSON, like the user preferences, read back by GetValiPreferences.
        /// </summary>
        public void SaveValiPreferences(ValiPreferences valiPreferences)
        {
            try
            {
                string settingPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), valiFileName);
                string contents = JsonConvert.SerializeObject(valiPreferences);
                File.WriteAllText(settingPath, contents);


            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// Falls back to a new ValiPreferences when the file is missing or cannot be read or
        /// parsed.
        /// </summary>
        public ValiPreferences GetValiPreferences()
        {
            ValiPreferences valiPreferences = new ValiPreferences();
            try
            {
                string settingPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), valiFileName);
                if (File.Exists(settingPath))
                {
                    valiPreferences = JsonConvert.DeserializeObject<ValiPreferences>(File.ReadAllText(settingPath));
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }

            return valiPreferences;
        }
    }
}
