  /*
   * Helpers wraps HTTP GET and POST calls, which return null on any failure, and converts bytes to
   * and from URL-safe base64. It also provisions a mobile soft token in the first mobile
   * soft-tokens subcontainer of a partition. makev4Token creates an unassigned token for hosted
   * download, returns its serial and hands back a download URL through init. makev5Token asks the
   * provisioning site for an RSA public key tied to an 8-character id. It then creates an
   * activated token, encrypts the token's 20-byte secret with that key and posts it back,
   * returning the serial only if the site confirms.
   */
  using System;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Security.Cryptography;
  using System.Security.Cryptography.X509Certificates;
  using System.ServiceModel;
  using System.ServiceModel.Description;
  using System.Text;
  using GalteMex.ActiveDirectory.Library;
  using GalteMex.SoftTokens.Hosted.Request;
  using Microsoft.Win32;
  using System.Net.NetworkInformation;
  
  namespace GalteMex.ActiveDirectory.WCF.Utils
  {
      public static class Helpers
      {
          /// <summary>
          /// Reads the whole response body as Windows-1252 text; any exception, including the one
          /// GetResponse throws for an HTTP error status, gives null.
          /// </summary>
          public static string LoadURL(String URL)
          {
              String D1 = "ERROR";
              try
              {
                  System.Net.HttpWebRequest HWR = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(URL);
                  System.Net.HttpWebResponse httpWebResponse = (System.Net.HttpWebResponse)HWR.GetResponse();
                  System.IO.StreamReader SR = new System.IO.StreamReader((System.IO.Stream)httpWebResponse.GetResponseStream(), System.Text.Encoding.GetEncoding(1252));
                  D1 = SR.ReadToEnd ();
                  SR.Close();
                  httpWebResponse.Close();
              }
              catch (System.Exception) {
                  return null;
              }
              return D1;
          }
  
          /// <summary>
          /// Reverses URLencode by mapping '-' and '_' back and padding with '=' to a multiple of
          /// four, so "AQI" becomes "AQI=" and decodes to bytes 01 02; a length that leaves one
          /// character over still fails in FromBase64String.
          /// </summary>
          public static byte [ ] URLdecode (string inp)
          {
              inp = inp.Replace('-', '+'); inp = inp.Replace('_', '/');
              while( inp.Length %4 != 0 ) inp += "=";
              return System.Convert.FromBase64String(inp);
          }
  
          /// <summary>
          /// Standard base64 made URL-safe with padding dropped, so bytes 01 02 give "AQI=" and
          /// then "AQI".
          /// </summary>
          public static string URLencode(byte[] inp)
          {
              return Convert.ToBase64String(inp).Replace('+', '-').Replace('/', '_').Replace("=", "");
          }
          
          /// <summary>
          /// Sends POSTdata as a form body and returns the response text, or null on any exception.
          /// </summary>
          public static String LoadURLPOST(String URL, String POSTdata)
          {
              String D1 = "ERROR";
              try
              {
                  System.Net.HttpWebRequest HWR = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(URL);
                  HWR.ContentType = "application/x-www-form-urlencoded";
                  HWR.Method = "POST";
                  // ASCII encodes each character as one byte, so the character count equals the
                  // byte count written below.
                  HWR.ContentLength = POSTdata.Length;
  
                  Stream myWriter = HWR.GetRequestStream();
                  myWriter.Write(Encoding.ASCII.GetBytes(POSTdata), 0, POSTdata.Length); myWriter.Close();
  
                  System.Net.HttpWebResponse httpWebResponse = (System.Net.HttpWebResponse)HWR.GetResponse();
                  System.IO.StreamReader SR = new System.IO.StreamReader((System.IO.Stream)httpWebResponse.GetResponseStream(), System.Text.Encoding.GetEncoding(1252));
                  D1 = SR.ReadToEnd(); SR.Close();
                  httpWebResponse.Close();
              }
              catch (System.Exception) {
                  return null;
              }
              return D1;
          }
  
          /// <summary>
          /// The mobile provisioning site: registry value "Mobile Provisioning Site" of the API
          /// Service key when set (e.g. a local site), else the public one.
          /// </summary>
          static String ProvisioningSite()
          {
              // Every caller appends a path to this value, so a configured site needs its trailing
              // slash.
              return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GalteMex\API Service", "Mobile Provisioning Site", null) as String ?? "https://mobile.vendor.example/";
          }
  
          /// <summary>
          /// Returns null when the partition is null, when it has no mobile soft-tokens
          /// subcontainer, or when any step throws; init is assigned only on success.
          /// </summary>
          public static String makev4Token(GalteMexPartition partition, ref String init)
          {
              if (partition == null)
                  return null;
  
              TokensContainer ontarget = null;
              foreach (TokensContainer cont in partition.GetRootTokensContainer().GetSubcontainers())
                  if (cont.IsMobileSoftTokensContainer) { ontarget = cont; break; }
              if (ontarget == null)
                  return null;
  
              SoftTokenGenerator stg = new SoftTokenGenerator(ontarget); byte[] serial = new byte[20];
              // These 20 random bytes become the token secret that is wrapped into the download
              // request.
              new RNGCryptoServiceProvider().GetBytes(serial);
  
              try
              {
                  TripleDESCryptoServiceProvider tp = new TripleDESCryptoServiceProvider();
                  tp.IV = new byte[tp.BlockSize / 8]; tp.Key = stg.KekBytes;
                  String kekid = stg.KekCustomerId;
  
                  Guid tokenSerialNumber;
                  // The demo flag is passed on when the generator's KEK equals its DemoKEK.
                  bool useDemoKey = tp.Key.BytesEqual(SoftTokenGenerator.DemoKEK);
                  tokenSerialNumber = Guid.NewGuid();
                  stg.CreateUnassignedTokenForHostedDownload(serial, tokenSerialNumber, useDemoKey, true);
  
                  // Single throws unless exactly one token carries the new serial, and that
                  // exception lands in the catch below.
                  IToken newToken = ontarget.GetTokens("(galtemexSerialNumber=" + tokenSerialNumber.ToString("D") + ")").Single();
  
                  String address = ProvisioningSite() + "4/";
                  HostedSoftTokenRequest HSTR = new HostedSoftTokenRequest(kekid, address, UserSelectedDeviceType.AndroidPawnProduction, tp, serial, tokenSerialNumber, DateTime.Now);
  
                  init = HSTR.TokenURL;
                  return tokenSerialNumber.ToString("D");
              }
              catch (Exception) {
                  return null;
              }
          }
  
          public static String makev5Token(GalteMexPartition partition, String init)
          {
              // The id must be exactly 8 characters, and it is sent unchanged in both the query
              // and the setkey post.
              if (init == null || init.Length != 8) return null;
              if (partition == null)
                  return null;
              TokensContainer itc = partition.GetRootTokensContainer();
              TokensContainer ontarget = null;
              foreach (TokensContainer cont in itc.GetSubcontainers())
                  if (cont.IsMobileSoftTokensContainer) { ontarget = cont; break; }
              if (ontarget == null)
                  return null;
  
              String address = ProvisioningSite() + "5a/Default.aspx";
  
              String p2 = LoadURL(address + "?type=intranet&action=query&id=" + init);
              // A reply starting with "s" marks success; the rest is the base64url key blob.
              if (p2 != null && p2.StartsWith("s"))
              {
                  p2 = p2.Substring (1);
                  byte[] data = URLdecode(p2);
  
                  if (data.Length < 8)
                      return null;
                  // The blob holds two 4-byte lengths, for the modulus and then the exponent,
                  // followed by those bytes.
                  int n1 = BitConverter.ToInt32(data, 0);
                  int n2 = BitConverter.ToInt32(data, 4);
                  // Summing as long avoids int overflow, so a modulus of 128 bytes and an exponent
                  // of 3 bytes need at least 8 + 128 + 3 = 139 bytes.
                  if (n1 < 0 || n2 < 0 || 8L + n1 + n2 > data.Length)
                      return null;
                  byte[] mod = new byte[n1];
                  byte[] exp = new byte[n2];
                  Array.Copy(data, 8, mod, 0, n1);
                  Array.Copy(data, 8 + n1, exp, 0, n2);
  
                  RSAParameters par = new RSAParameters();
                  par.Modulus = mod;
                  par.Exponent = exp;
                  RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
                  RSA.ImportParameters(par);
  
                  Guid sn = new Guid();
                  byte[] serial = new byte[20];
  
                  SoftTokenGenerator stg = new SoftTokenGenerator(ontarget);
                  // The key bytes are copied into serial before the using block disposes the
                  // wrapper.
                  using (KeyWrapper k = KeyWrapper.GenerateNew(20))
                  {
                      sn = stg.CreateActivatedTokenForApi(k.Bytes);
                      Array.Copy(k.Bytes, serial, 20);
                  }
  
                  // The true argument selects OAEP padding for the 20-byte secret.
                  byte [ ] res = RSA.Encrypt(serial, true);
                  String send = "type=intranet&action=setkey&id=" + init + "&data=" + URLencode(res) + "&customerid=demo&tokenSerial=" + sn + "&userName=nobody&isPassword=true";
                  String p3 = LoadURLPOST(address, send);
                  // The token has already been created at this point, so a failed or non-"s" reply
                  // still returns null.
                  if (p3 != null && p3.StartsWith("s"))
                  {
                      return sn.ToString("D");
                  }
  
                  return null;
              }
              return null;
          }
      }
  }
