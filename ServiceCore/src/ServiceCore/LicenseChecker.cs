/*
 * Runs a license check when the LICENSE symbol is defined. Calls to the Conditional methods are
 * dropped when LICENSE is not defined. Init reads AppID and creates a Checker, CheckLic runs one
 * check on the calling thread, and Start runs a background thread that rechecks periodically. Both
 * failure events are handled by throwing exceptions; raised from the background loop, these escape
 * the checking thread.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Net;
using System.Diagnostics;
using System.Threading;
using BRIVONEX.Settings;
using System.IO;

namespace ServiceCore {
    public class LicenseChecker {

        static Checker _lic;



        /// <summary>
        /// Must run before CheckLic, Start or Stop, which use _lic.
        /// </summary>
        [Conditional("LICENSE")]
        public static void Init() {

            CoreService.InitSettings();
            
            _lic = new Checker(CoreService.settings.Get<string>("AppID", ""));
            _lic.OnLicenseConnectError+= new Action(_lic_OnLicenseConnectError);
            _lic.OnLicenseExpired += new Action(_lic_OnLicenseExpired);
        }

        static void _lic_OnLicenseExpired() {
            throw new Exception("Лицензия не найдена или истекла");
        }

        static void _lic_OnLicenseConnectError() {
            throw new Exception("Не удалось проверить лицензию");
        }


        [Conditional("LICENSE")]
        public static void CheckLic() {
            bool lic = false;
            try {
                // Any exception during the request becomes the connect-error exception. A false
                // answer becomes the expired exception.
                lic = _lic.CheckLic();
            } catch { _lic_OnLicenseConnectError(); }

            
            if(!lic) _lic_OnLicenseExpired();
        }
        [Conditional("LICENSE")]
        public static void Start() {
            _lic.Start();
        }
        [Conditional("LICENSE")]
        public static void Stop() {
            _lic.Stop();
        }
       
    }



    class Checker {
        string _licID;
        Thread checklicThread;

        public Checker(string licID) {
            _licID = licID;
        }

        public event Action OnLicenseExpired, OnLicenseConnectError;
        
        public void Start() {
            checklicThread = new Thread(DoWork);
            checklicThread.Start();
        }
        public void Stop() {
            try {
                checklicThread.Abort();
            } catch { }
        }

        int errorCnt;
        /// <summary>
        /// After a success it sleeps one hour and then resets errorCnt. On each exception it sleeps
        /// five minutes. Failures 1 to 4 only raise errorCnt from 0 to 4; the fifth raises
        /// OnLicenseConnectError. A failed request leaves lic false, so OnLicenseExpired is raised
        /// as well.
        /// </summary>
        void DoWork() {
            while (true) {
                    bool lic = false;
                    try {
                        lic = CheckLic();
                        if (lic) {
                            Thread.Sleep(3600000);
                            errorCnt = 0;
                        }
                    } catch {
                        if (errorCnt > 3) { if (OnLicenseConnectError != null)  OnLicenseConnectError(); }
                        else errorCnt++;
                        Thread.Sleep(300000);
                    }
                    
                if (!lic) {
                    if(OnLicenseExpired!=null) OnLicenseExpired();
                    Thread.Sleep(60000);
                }
            }
        }
             
        /// <summary>
        /// The response body counts as licensed only when it is "true", ignoring case.
        /// </summary>
        public bool CheckLic() {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create("");
            request.Method = "GET";
            request.ContentType = "application/json";
            request.ContentLength = 0;

            var resp = (HttpWebResponse)request.GetResponse();

            var res = new StreamReader(resp.GetResponseStream()).ReadToEnd();
            return res.ToLower() == "true";

        }
        
    }
}
