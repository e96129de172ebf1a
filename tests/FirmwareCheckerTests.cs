/*
 * Checks how FirmwareChecker accepts CMS-signed firmware, using certificates made on the fly. A
 * self-signed master CA issues signer certificates that carry the roll-back counter in their
 * SERIALNUMBER subject field. The signatures either sit detached from the firmware or embed it.
 * Each test builds a checker from a master and a stored counter and validates one signature. It
 * then inspects the adopted counter and master certificate, or expects SecurityException or a
 * CryptographicException for refused input.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Org.Zallanex.Crypto;
using Org.Zallanex.FWLib;
using Xunit;

namespace Tests
{
    public class FirmwareCheckerTests
    {
        private static readonly byte[] Firmware = { 1, 2, 3, 4, 5 };
        /// <summary>
        /// The key is kept so that a second self-signed master with the same key can be made later.
        /// </summary>
        private static readonly ECDsa MasterKey = ECDsa.Create();
        private static readonly X509Certificate2 Master = Ca("CN=Master", MasterKey, null);

        private static X509Certificate2 Ca(string subject, ECDsa key, X509Certificate2 issuer)
        {
            CertificateRequest req = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
            // Marks the certificate as a CA with no path length limit and flags the extension
            // critical, so signer certificates can chain to it.
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            return issuer == null ? req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1))
                : Issue(req, issuer);
        }

        private static X509Certificate2 Issue(CertificateRequest req, X509Certificate2 issuer)
        {
            // CertificateRequest.Create refuses validity outside the issuer's, so one hour back to
            // six months ahead stays inside every CA here, each valid from one day back to one
            // year ahead. The Guid gives each certificate a distinct 16-byte serial number.
            return req.Create(issuer, DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddMonths(6), Guid.NewGuid().ToByteArray());
        }

        // A signer certificate issued by issuer with the roll-back counter in its subject, the CMS
        // of data carrying it and the extra certificates.
        private static byte[] Sign(byte[] data, bool detached, X509Certificate2 issuer, int counter, params X509Certificate2[] extra)
        {
            ECDsa key = ECDsa.Create();
            X509Certificate2 cert = Issue(new CertificateRequest("SERIALNUMBER=" + counter + ", CN=Signer", key, HashAlgorithmName.SHA256), issuer)
                .CopyWithPrivateKey(key);
            // EndCertOnly embeds only the signer certificate, so the issuer and any extra
            // certificates are added to the CMS by hand.
            CmsSigner signer = new CmsSigner(cert) { IncludeOption = X509IncludeOption.EndCertOnly };
            signer.Certificates.Add(issuer);
            signer.Certificates.AddRange(extra);
            // A detached CMS does not contain the data, so it must be validated together with the
            // firmware bytes; an embedded one carries them itself.
            SignedCms cms = new SignedCms(new ContentInfo(data), detached);
            cms.ComputeSignature(signer);
            return cms.Encode();
        }

        private static FirmwareChecker Checker(X509Certificate2 master, int counter)
        {
            return new FirmwareChecker(master, counter, ChainVerificationPolicy.VerificationTypeUntrustedRoot);
        }

        [Fact]
        public void DetachedSignatureFromTheMastersSignerPasses()
        {
            FirmwareChecker checker = Checker(Master, 5);
            checker.ValidateFirmware(Firmware, Sign(Firmware, true, Master, 5));
            Assert.Equal(5, checker.RollBackCounter);
            Assert.Same(Master, checker.MasterCertificate);
        }

        [Fact]
        public void EmbeddedContentSignaturePasses()
        {
            FirmwareChecker checker = Checker(Master, 5);
            checker.ValidateFirmware(Sign(Firmware, false, Master, 7));
            Assert.Equal(7, checker.RollBackCounter);
        }

        [Fact]
        public void ForeignSignerLowerCounterAndAlteredFirmwareAreRefused()
        {
            X509Certificate2 other = Ca("CN=Other", ECDsa.Create(), null);
            Assert.Throws<SecurityException>(() => Checker(Master, 5).ValidateFirmware(Firmware, Sign(Firmware, true, other, 5)));
            // The signer's counter 4 is below the stored 5, so the signature is refused as a
            // roll-back.
            Assert.Throws<SecurityException>(() => Checker(Master, 5).ValidateFirmware(Firmware, Sign(Firmware, true, Master, 4)));
            // Changing the last byte from 5 to 6 breaks the signature; ThrowsAny accepts a
            // CryptographicException or any subclass of it.
            Assert.ThrowsAny<CryptographicException>(() => Checker(Master, 5).ValidateFirmware(new byte[] { 1, 2, 3, 4, 6 }, Sign(Firmware, true, Master, 5)));
        }

        [Fact]
        public void HigherCounterResignedMasterAndMasterIssuedCaAreAdopted()
        {
            FirmwareChecker checker = Checker(Master, 5);
            checker.ValidateFirmware(Firmware, Sign(Firmware, true, Master, 6));
            Assert.Equal(6, checker.RollBackCounter);

            X509Certificate2 resigned = Ca("CN=Master", MasterKey, null);
            checker = Checker(Master, 5);
            // The re-signed master shares the old master's key and subject, so the checker accepts
            // it and adopts it as the new master certificate.
            checker.ValidateFirmware(Firmware, Sign(Firmware, true, resigned, 5));
            Assert.Equal(resigned.RawData, checker.MasterCertificate.RawData);

            X509Certificate2 newCa = Ca("CN=New Master", ECDsa.Create(), Master);
            checker = Checker(Master, 5);
            // A CA issued by the master and shipped among the extra certificates becomes the
            // checker's new master.
            checker.ValidateFirmware(Firmware, Sign(Firmware, true, Master, 5, newCa));
            Assert.Equal(newCa.RawData, checker.MasterCertificate.RawData);
        }

        [Fact]
        public void CounterMinusOneAndNoMasterSkipTheirChecks()
        {
            // A stored counter of -1 accepts a signer with counter 0.
            Checker(Master, -1).ValidateFirmware(Firmware, Sign(Firmware, true, Master, 0));
            // Without a master, a signature chaining to any self-signed root passes, and
            // MasterCertificate stays null.
            FirmwareChecker checker = new FirmwareChecker(5, ChainVerificationPolicy.VerificationTypeUntrustedRoot);
            checker.ValidateFirmware(Firmware, Sign(Firmware, true, Ca("CN=Other", ECDsa.Create(), null), 5));
            Assert.Null(checker.MasterCertificate);
        }
    }
}
