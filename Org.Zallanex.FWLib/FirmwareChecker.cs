  /*
   * Validates CMS signatures on firmware and keeps two pieces of security state across calls: a
   * master certificate and a roll-back counter. Both public ValidateFirmware overloads build a
   * SignedCms and pass it to the internal overload. That overload runs RFC5652Checker with a
   * SpecificAnalysis handler that checks the chain's second certificate against the master and the
   * signer's SERIALNUMBER against the counter. Afterwards it may replace the master with a CA
   * certificate from the CMS that chains to it, and callers can read the updated state from the
   * properties and persist it.
   */
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Security.Cryptography;
  using System.Security.Cryptography.X509Certificates;
  using System.Security.Cryptography.Pkcs;
  using System.Diagnostics;
  using Org.Zallanex.Crypto;
  using Org.Zallanex.Crypto.DER;
  using Org.Zallanex.Crypto.DER.OID;

  namespace Org.Zallanex.FWLib
  {
    public class FirmwareChecker
    {
        /// <summary>
        /// When null, both the master check and the later master promotion are skipped.
        /// </summary>
        private X509Certificate2 master;
        /// <summary>
        /// A value of -1 turns off the roll-back check; otherwise the value only ever increases.
        /// </summary>
        private int rbc;
        private ChainVerificationPolicy policy;
        private X509Certificate2Collection userextrastore;

        public X509Certificate2 MasterCertificate
        {
            get { return master; }
        }

        public int RollBackCounter
        {
            get { return rbc; }
        }

        public FirmwareChecker(X509Certificate2 master, int rbc, ChainVerificationPolicy policy, X509Certificate2Collection userextrastore = null)
        {
            this.master = master;
            this.rbc = rbc;
            this.policy = policy;
            this.userextrastore =userextrastore;
        }

        public FirmwareChecker(int rbc, ChainVerificationPolicy policy, X509Certificate2Collection userextrastore = null)
        {
            this.master = null;
            this.rbc = rbc;
            this.policy = policy;
            this.userextrastore = userextrastore;
        }

        /// <summary>
        /// The check compares public keys rather than raw bytes, so a master re-signed with the
        /// same key still passes and is then adopted.
        /// </summary>
        private void checkAndUpdateMaster(CMSEventArgs e)
        {      
            if ((e.chain.Length < 2) || (!e.chain[1].GetPublicKey().SequenceEqual(master.GetPublicKey())))
            {
                throw new SecurityException("Provisioned master PK != CMS master PK");               
            }

            if (!e.chain[1].RawData.SequenceEqual(master.RawData))
            {
                DebugHelper.Warning("Master certificate has been resigned (provision it)");
                master = e.chain[1];                
            }           
        }

        private void checkAndUpdateRBC(CMSEventArgs e)
        {
            // A subject such as "CN=fw, SERIALNUMBER=42" gives "SERIALNUMBER=42", and
            // Substring(13) removes the 13-character prefix to leave "42". If there is no
            // SERIALNUMBER entry, the check is skipped, and a value that is not a number makes
            // Int32.Parse throw.
            string rbcs = e.signer.Certificate.Subject.Split(new string[] { ", " }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(s => s.StartsWith("SERIALNUMBER="));
            if (rbcs != null)
            {
                rbcs = rbcs.Substring(13);
                Trace.WriteLine("RBC = " + rbcs);
                int nrbc = Int32.Parse(rbcs);
                // With a stored value of 5, a signer with 4 is rejected, 5 is accepted unchanged
                // and 7 is accepted and raises the counter to 7.
                if(rbc > nrbc)
                {
                    throw new SecurityException("Roll Back Counter decremented!");
                }

                if(rbc < nrbc)
                {
                    DebugHelper.Warning("New RollBack Counter = " + nrbc);
                    rbc = nrbc;
                }
            }
        }

        /// <summary>
        /// RFC5652Checker calls this handler during ValidateCMS, so any exception thrown here makes
        /// validation fail.
        /// </summary>
        private void CMSFirmwareCheckAndUpdateSecuritySetting(object sender, CMSEventArgs e)
        {
            /* Between our code and the framework's code the actual certificate returned
                may be different (it will I think with SHA256CENG 
             * because it is able to verify it a second time).
             */
            if (master != null)
            {
                checkAndUpdateMaster(e);
            }

            if (rbc != -1)
            {
                checkAndUpdateRBC(e);
            }
        }

        internal void ValidateFirmware(SignedCms signedCms, byte[] cmsdata)
        {
            RFC5652Checker checker = new RFC5652Checker(master);
            checker.SpecificAnalysis += CMSFirmwareCheckAndUpdateSecuritySetting;
            // The handler runs inside this call, so the master may already have been replaced by a
            // re-signed copy before the promotion loop below.
            checker.ValidateCMS(signedCms, cmsdata, policy, userextrastore);
            if (master != null)
            {
                X509Certificate2Collection col = new X509Certificate2Collection();
                if(userextrastore != null)
                {
                    col.AddRange(userextrastore);
                }
                // Each CMS certificate is chained against the extra store plus the current master,
                // with an untrusted root allowed.
                col.Add(master);
                foreach (X509Certificate2 cert in signedCms.Certificates)
                {
                    X509Certificate2[] chain = CertificateChecker.ValidateCertificateChain(cert,
                        col, DateTime.Now, ChainVerificationPolicy.VerificationTypeUntrustedRoot, false);
                    bool stop = false;
                    // Only a certificate issued directly by the exact current master can be
                    // promoted.
                    if ((chain != null) && (chain.Length >= 2) &&
                        chain[1].RawData.SequenceEqual(master.RawData))
                    {
                        foreach (X509Extension ext in cert.Extensions)
                        {
                            if (ext.Oid.Value.Equals("2.5.29.19"))
                            {
                                X509BasicConstraintsExtension bext = ext as X509BasicConstraintsExtension;
                                if ((bext == null) || (!bext.CertificateAuthority))
                                {
                                    // Else it fails for OS with signed non CA certificate (with CA cert everything is ok, you should have a look...)
                                    break;
                                }
                                DebugHelper.Warning("CMS contains a new master certificate (provision it)");
                                master = cert;                                
                                stop = true;
                                break;
                            }
                        }
                    }
                    // The first promoted certificate ends the search, so any later candidates are
                    // ignored.
                    if (stop)
                    {
                        break;
                    }
                }
            }            
        }

        // we treat CMS with detached content as payload for electronic signature
        // ex firmware or execution log. CMS is then stored systematically as a PEM file
        // separately from the RAW file

        public void ValidateFirmware (byte[] fwdata, byte[] cmsdata)
        {
            ParameterValidation.CheckNotNull(fwdata, "fwdata");
            ParameterValidation.CheckNotNull(cmsdata, "cmsdata");

            // Detached mode: fwdata is the signed content and cmsdata carries only the signature.
            ContentInfo crinfo = new ContentInfo(fwdata);
            SignedCms signedCms = new SignedCms(crinfo, true);
            ValidateFirmware(signedCms, cmsdata);            
        }

        public void ValidateFirmware(byte[] cmsdata)
        {
            ParameterValidation.CheckNotNull(cmsdata, "cmsdata");

            // Without a ContentInfo, the signed content must be embedded in cmsdata.
            SignedCms signedCms = new SignedCms();
            ValidateFirmware(signedCms, cmsdata);
        }

    }
  }
