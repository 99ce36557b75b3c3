/*
 * Marks licence records as valid or invalid in the results of Dynamics CRM RetrieveMultiple
 * queries. Execute runs after the query has filled the output collection. When the first result is
 * a pm_licensing record found through a pm_name condition, it counts the organisation's active
 * users with getUserCount and checks the record's pm_licensekey in up to two ways. validateSerial
 * decodes a dash-separated hex key with HexToDecimal and a character mask. The second way compares
 * Decrypt of the key with the key that SerialKeyGenerator, using DecimalToBase, builds from the
 * name and licensed-user count. The result is written into the pm_isvalid attribute of the
 * returned entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;

namespace Purchase_Manager
{
    /// <summary>
    /// Plugin whose only entry point is Execute; it keeps no state between calls, and every helper
    /// is given what it needs as arguments.
    /// </summary>
    public class PurchaseManager : IPlugin
    {
        /// <summary>
        /// Checks the RetrieveMultiple message, the collection type, the pm_licensing entity name
        /// and a first condition on pm_name, in that order. It only ever looks at the first entity
        /// in the collection.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));    
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Runs as the calling user, so the user query in getUserCount only sees the users that
            // this user can read.
            IOrganizationService _orgService = serviceFactory.CreateOrganizationService(context.UserId);
            if (context.OutputParameters.Contains("BusinessEntityCollection") && context.OutputParameters["BusinessEntityCollection"] is EntityCollection && context.MessageName.ToLower() == "retrievemultiple")
            {
                EntityCollection entcol = null;
                Entity ent;

                entcol = (EntityCollection)context.OutputParameters["BusinessEntityCollection"];

                if(entcol!= null && entcol.Entities!= null  && entcol.Entities.Count>0)
                {
                    // Only the first returned record is checked and changed; any other records in
                    // the collection are left as they are.
                    ent = entcol[0];
                    if (ent.LogicalName == "pm_licensing")
                    {
                        if (context.InputParameters.Contains("Query"))
                        {
                            QueryExpression qe = context.InputParameters["Query"] as QueryExpression;
                            if(qe.Criteria !=null && qe.Criteria.Conditions.Count>0)
                            {
                                ConditionExpression CE = qe.Criteria.Conditions[0];
                                if(CE.AttributeName == "pm_name")
                                {
                                    string OrganizationName = context.OrganizationName;
                                    int userCount = getUserCount(_orgService);
                                    // Records without a key or without a licensed-user count are
                                    // passed through untouched, with no pm_isvalid attribute
                                    // added.
                                    if (ent.GetAttributeValue<object>("pm_licensekey") != null && ent["pm_licensekey"].ToString() != string.Empty && ent.GetAttributeValue<object>("pm_licensedusers") != null)
                                    {
                                        int licensedUsers = Convert.ToInt32(ent["pm_licensedusers"].ToString());
                                        // The name that the key must match is the CRM organisation
                                        // name followed by the record's pm_name, and both checks
                                        // use it lower-cased.
                                        OrganizationName = OrganizationName + ent["pm_name"].ToString();
                                        string LicenseKey = ent["pm_licensekey"].ToString();
                                        // Adds the attribute first, so the indexer assignments
                                        // below always have an existing key to overwrite.
                                        if (!ent.Attributes.Contains("pm_isvalid"))
                                        {
                                            ent.Attributes.Add("pm_isvalid", false);
                                        }

                                        bool isValid;
                                        // A user count within the licence allows a second check
                                        // against SerialKeyGenerator. If the organisation has more
                                        // active users than licensed, only validateSerial can
                                        // pass.
                                        if (licensedUsers >= userCount)
                                        {
                                            isValid = validateSerial(LicenseKey, OrganizationName.ToLower());
                                            if (isValid == false)
                                            {
                                                // Matches when shifting every character of the
                                                // stored key down by 19 gives the same text as the
                                                // generated key.
                                                isValid = Decrypt(LicenseKey) == SerialKeyGenerator(OrganizationName.ToLower(), licensedUsers.ToString());
                                            }
                                            if (isValid == true)
                                            {
                                                ent.Attributes["pm_isvalid"] = true;
                                            }
                                            else
                                            {
                                                ent.Attributes["pm_isvalid"] = false;
                                            }

                                        }
                                        else
                                        {
                                            isValid = validateSerial(LicenseKey, OrganizationName.ToLower());
                                            // The entity is the same object held in the output
                                            // collection, so this value is what the caller
                                            // receives.
                                            ent.Attributes["pm_isvalid"] = isValid;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Counts enabled system users with every column loaded. It subtracts one for each caltype
        /// of 1 and each accessmode of 4, and one more if any user is named "Support User", however
        /// many such users there are.
        /// </summary>
        private int getUserCount(IOrganizationService _orgService)
        {
            bool isSupportUser = false;
            int iTotalRecords = 0;
            OrganizationServiceContext _orgContext = new OrganizationServiceContext(_orgService);
            QueryExpression oQueryExpression = new QueryExpression()
            {
                ColumnSet = new ColumnSet { AllColumns = true },
                EntityName = "systemuser",
                Criteria = new FilterExpression()
            };
            ConditionExpression oConditionExpression = new ConditionExpression()
            {
                AttributeName = "isdisabled",
                Operator = ConditionOperator.Equal
            };
            // Filters on isdisabled equal to false, so disabled users are never counted.
            oConditionExpression.Values.Add(false);
            oQueryExpression.Criteria.Conditions.Add(oConditionExpression);

            EntityCollection entcol = _orgService.RetrieveMultiple(oQueryExpression);

            if (entcol.Entities == null)
            {
                iTotalRecords = 0;
            }
            else
            {
                iTotalRecords = entcol.Entities.Count;
                foreach (Entity Item in entcol.Entities.ToList())
                {
                    foreach (KeyValuePair<string, object> kv in Item.Attributes)
                    {
                        if (kv.Key == "fullname")
                        {
                            if (kv.Value.ToString() == "Support User")
                                isSupportUser = true;
                        }

                        if (kv.Key == "caltype")
                        {
                            // Attributes without a value are not in the collection, so these casts
                            // only run for users whose caltype or accessmode is set.
                            if (((OptionSetValue)kv.Value).Value == 1)
                                iTotalRecords--;
                        }

                        if (kv.Key == "accessmode")
                        {
                            if (((OptionSetValue)kv.Value).Value == 4)
                                iTotalRecords--;
                        }
                    }
                }
                if (isSupportUser)
                {
                    iTotalRecords--;
                }
                else
                {
                    iTotalRecords = iTotalRecords;
                }
            }
            return iTotalRecords;
        }
        /// <summary>
        /// Removes the dashes, turns each pair of hex digits into a character and XORs each one
        /// with the character at the same position of strRandom. The non-null characters, except
        /// those in the last nine positions, make up company name plus MMDDYYYY. It fails on a past
        /// date, a name mismatch or any exception, such as bad hex or text longer than strRandom.
        /// </summary>
        private static bool validateSerial(string strSerialNumber, string strCompanyName)
        {
            try
            {
                strSerialNumber = strSerialNumber.Trim();
                string extdate = "";
                string serialnumber = strSerialNumber;
                string[] strSNGenerated = serialnumber.Split('-');
                string strSNGeneratedConcatenated = "";
                for (int i = 0; i < strSNGenerated.Length; i++)
                    strSNGeneratedConcatenated += strSNGenerated[i];
                string strHexValueString = HexToDecimal(strSNGeneratedConcatenated);

                string strRandom = @"lkjhgfdsapoiuytrewqlkjhgfdsapoiuytrewqlkjhgfdsapoiuytrewqlkjhgfdsapoiuytrewq";
                char[] cArrHexValueString = strHexValueString.ToCharArray();
                char[] cArrRandom = strRandom.ToCharArray();
                // Sized to the hex text, which is twice the decoded length, so the positions past
                // the decoded text stay '\0'; the zero check below drops them.
                char[] cArrSerialNumber = new char[strSNGeneratedConcatenated.Length];
                string strCN = "";

                for (int i = 0; i < strHexValueString.Length; i++)
                {
                    cArrSerialNumber[i] = Convert.ToChar(Convert.ToInt32(cArrHexValueString[i]) ^ Convert.ToInt32(cArrRandom[i]));
                }
                //cArrSerialNumber = serial numbers in correct format
                for (int j = 0; j < (cArrSerialNumber.Length - 9); j++)
                {
                    if (cArrSerialNumber[j] != 0)
                        extdate = extdate + cArrSerialNumber[j];
                }
                if (extdate != "")
                {
                    // get the Company Name from the serial number
                    strCN = extdate.Substring(0, extdate.Length - 8);

                    // Extract the generated date.
                    DateTime dtGeneratedDate = new DateTime(Convert.ToInt32(extdate.Substring(extdate.Length - 4)), Convert.ToInt32(extdate.Substring(extdate.Length - 8, 2)), Convert.ToInt32(extdate.Substring(extdate.Length - 6, 2)));
                    // A date earlier than today gives a negative day count and rejects the key;
                    // today's date is still accepted.
                    int GeneratedDate = (dtGeneratedDate - DateTime.Now.Date).Days;
                    if (GeneratedDate < 0)
                    {
                        return (false);
                    }
                }

                // When nothing was extracted, strCN stays empty and is compared with the expected
                // name as it stands.
                if (strCN != strCompanyName)
                {
                    return (false);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Despite its name, it reads the string two hex digits at a time and makes one character
        /// from each pair: "4142" gives "AB". A trailing odd digit is dropped, and digits that are
        /// not hex throw a FormatException.
        /// </summary>
        public static string HexToDecimal(string srln)
        {
            string tstr = "";
            while (srln.Length > 1)
            {
                tstr += Convert.ToChar(Convert.ToUInt32(srln.Substring(0, 2), 16)).ToString();
                srln = srln.Substring(2, srln.Length - 2);
            }
            return (tstr);
        }

        /// <summary>
        /// Undoes Encrypt by subtracting 19 from every character code, so Decrypt(Encrypt(s)) gives
        /// s back.
        /// </summary>
        private static string Decrypt(string Text)
        {
            // Decrypt the supplied text and return the result.
            try
            {
                char[] chArrEncyptedText = Text.ToCharArray();
                Text = "";

                for (int i = 0; i < chArrEncyptedText.Length; i++)
                {
                    chArrEncyptedText[i] = (char)(chArrEncyptedText[i] - 19);
                    Text = Text + chArrEncyptedText[i];
                }

                return Text;
            }
            catch (Exception exp)
            {
                return "";
            }
        }
        /// <summary>
        /// Adds 19 to every character code, the reverse of Decrypt.
        /// </summary>
        private static string Encrypt(string TextToEncrypt)
        {
            // Encrypt the script code to for secure transimission and return the encrypted string.
            try
            {
                char[] chArrTextToEncypt = TextToEncrypt.ToCharArray();
                TextToEncrypt = "";

                for (int i = 0; i < chArrTextToEncypt.Length; i++)
                {
                    chArrTextToEncypt[i] = (char)(chArrTextToEncypt[i] + 19);
                    TextToEncrypt = TextToEncrypt + chArrTextToEncypt[i];
                }

                return TextToEncrypt;
            }
            catch (Exception exp)
            {
                return "";
            }
        }
        /// <summary>
        /// Builds a key of the form "HHH-HHH-cccc". It adds the user count to 555 and writes the
        /// sum as six hex digits split 3-3. The last four characters come from remainders of the
        /// sum of the name's character codes. A count that cannot be parsed ends in the catch and
        /// gives an empty string.
        /// </summary>
        private static string SerialKeyGenerator(string selOrgName, string users)
        {
            string serial = "";
            try
            {
                int i = 555;                               // 555 = a constant value chosen by me
                // An empty or blank users string counts as 0; one that is padded but not blank is
                // passed to Int32.Parse as it is.
                i += Int32.Parse((users.Trim() != string.Empty ? users : "0"));

                string je = selOrgName;
                char[] chArr = new char[je.Length];
                je.CopyTo(0, chArr, 0, je.Length);
                int totalLetterAsciiValues = 0;
                foreach (char charr in chArr)
                {
                    totalLetterAsciiValues = totalLetterAsciiValues + charr;
                }
                char[] chArrSerial = new char[4];
                // Each remainder is shifted from '0' or 'A'. For a name whose codes sum to 195,
                // the remainders 0, 0, 5 and 3 give "00F3".
                chArrSerial[0] = (char)((totalLetterAsciiValues % 13) + 48);
                chArrSerial[1] = (char)((totalLetterAsciiValues % 3) + 48);
                chArrSerial[2] = (char)((totalLetterAsciiValues % 10) + 65);
                chArrSerial[3] = (char)((totalLetterAsciiValues % 4) + 48);

                string strSerial = new string(chArrSerial);
                // DecimalToBase left-pads to six digits, so for example 300 becomes "00012C".
                // Inserting '#' at position 3 and splitting gives "000" and "12C".
                string strHex = DecimalToBase(i, 16, 6);
                strHex = strHex.Insert(3, "#");
                string[] strSplitHex = strHex.Split('#');

                serial = strSplitHex[0] + "-" + strSplitHex[1] + "-" + strSerial;
            }
            catch { }
            return serial;
        }
        /// <summary>
        /// Fills a MaxSize digit array from the right and pads it with leading zeros; zero or
        /// negative input gives all zeros. Digits 10 to 15 become 'A' to 'F' through d % 10, so
        /// only bases up to 16 work. A value needing more than MaxSize digits throws inside the
        /// loop and ends in the catch, returning an empty string.
        /// </summary>
        private static string DecimalToBase(int iDec, int numbase, int MaxSize)
        {
            string strBin = "";
            try
            {
                char[] chArrVals = { 'A', 'B', 'C', 'D', 'E', 'F' };
                int[] iArrVals = { 10, 11, 12, 13, 14, 15 };
                int[] iArr = { 0, 1, 2, 3, 4, 5 };

                int[] iArrBin = new int[MaxSize];
                int i = MaxSize;
                while (iDec > 0)
                {
                    int iRem = iDec % numbase;
                    // The index is decremented before use, so the lowest digit lands in the last
                    // slot and higher digits fill towards the start.
                    iArrBin[--i] = iRem;
                    iDec = iDec / numbase;
                }
                for (int j = 0; j < iArrBin.Length; j++)
                    if (Convert.ToInt32(iArrBin.GetValue(j)) < 10)
                        strBin = strBin + iArrBin.GetValue(j);
                    else
                        strBin = strBin + chArrVals[Convert.ToInt32(iArrBin.GetValue(j)) % 10].ToString();

            }
            catch (Exception exc) { }
            return strBin;
        }

    }
}
