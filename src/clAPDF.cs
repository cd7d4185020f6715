/*
 * Signs existing PDF files digitally with a key and certificate chain read from a PKCS#12 file,
 * and exposes the signing calls to COM clients. Each signing method builds a Cert, fills a
 * MetaData with the document info, opens the source with PdfReader and creates an append-mode
 * signature stamper on the destination file. It then sets the signing crypto and, in two variants,
 * a visible image appearance before closing the stamper and then the output stream. Failures are
 * not thrown to the caller: every signing method returns either "OK" or a string starting with
 * "ERRO:" that carries the exception message.
 */
using System;
using System.IO;
using System.Drawing;
using System.Text;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Collections;
using System.util;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.xml.xmp;

namespace belriLia
{
    /// <summary>
    /// The fixed GUID keeps the COM class identity stable across builds, and AutoDual also exposes
    /// the class members directly to late- and early-bound COM callers.
    /// </summary>
    [Guid("D1ED6C3F-E41F-450F-AFA3-45C35438B362")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class clAPDF : inAPDF
    {
        /// <summary>
        /// COM activation needs a public parameterless constructor; no state is kept between calls,
        /// so each signing call is independent.
        /// </summary>
        public clAPDF()
        {
        }

        public string Versao()
        {
            return "1.01";
        }

        /// <summary>
        /// Only "\r\n" pairs and spaces are removed, so a lone "\r" or "\n" stays in the result;
        /// for example "ab\r\n cd" becomes "abcd". A null argument throws at Image.Length.
        /// </summary>
        public string FixBase64ForImage(string Image)
        {
            System.Text.StringBuilder sbText = new System.Text.StringBuilder(Image, Image.Length);
            sbText.Replace("\r\n", string.Empty);
            sbText.Replace(" ", string.Empty);
            return sbText.ToString();
        }

        /// <summary>
        /// Signs page 1 with a visible strip along the bottom that shows the decoded image; any
        /// image format GDI+ can read is accepted because it is re-encoded as JPEG first.
        /// </summary>
        public string Assinar(string ArqPDForig, string ArqPDFdest, string ArqPFX, string SenhaPFX, string Sistema, string ImgBase64)
        {
            Cert cert = null;
            FileStream fsDest = null;
            try
            {
                // A wrong password or unreadable PFX throws here and ends in the catch below
                // before the destination file is created.
                cert = new Cert(ArqPFX, SenhaPFX);

                //Obtem a imagem da string Base64
                byte[] bImg = System.Convert.FromBase64String(FixBase64ForImage(ImgBase64));
                MemoryStream msImg = new MemoryStream(bImg);
                System.Drawing.Image img = System.Drawing.Image.FromStream(msImg);
                // Copying into a new Bitmap detaches the pixels from msImg, which GDI+ otherwise
                // needs open for the Image's lifetime; that is why the stream can be closed right
                // after.
                Bitmap b = new Bitmap(img);
                img.Dispose();
                msImg.Close();         
                msImg.Dispose();

                MemoryStream ms = new MemoryStream();
                // Re-encoding to JPEG gives iText a single, known format regardless of the input
                // format.
                b.Save(ms, ImageFormat.Jpeg);
                b.Dispose();
                // Save leaves ms at its end, so it is rewound before the JPEG is read back.
                ms.Position = 0;
                img = System.Drawing.Image.FromStream(ms);
                b = new Bitmap(img);
                img.Dispose();

                MetaData metaData = new MetaData();
                metaData.Author = "Empresa Exemplo S/A";
                metaData.Subject = "Arquivo assinado digitalmente..";
                metaData.Creator = "Empresa Exemplo S/A";
                metaData.Producer = Sistema;

                PdfReader reader = new PdfReader(ArqPDForig);
                // O PdfStamper nao fecha o arquivo de saida, entao ele e fechado apos stamp.Close().
                fsDest = new FileStream(ArqPDFdest, FileMode.Create, FileAccess.Write);
                // '\0' keeps the source PDF version, the null temp file keeps the work in memory,
                // and true selects append mode so the original bytes and any earlier signatures
                // stay intact.
                PdfStamper stamp = PdfStamper.CreateSignature(reader, fsDest, '\0', null, true);
                stamp.MoreInfo = metaData.getMetaData();
                stamp.XmpMetadata = metaData.getStreamedMetaData();
                PdfSignatureAppearance sap = stamp.SignatureAppearance;

                sap.Acro6Layers = true;
                // No CRL list is passed, and the Windows certificate handler filter is recorded in
                // the signature dictionary.
                sap.SetCrypto(cert.Akp, cert.Chain, null, PdfSignatureAppearance.WincerSigned);
                if (msImg != null)
                {
                    // Clearing the layer 2 text stops iText from drawing its default signer
                    // description over the image.
                    sap.Layer2Text = "";
                    sap.Image = iTextSharp.text.Image.GetInstance(ms.ToArray()); //carrega imagem da memoria
                }
                iTextSharp.text.Rectangle size = reader.GetPageSize(1);
                // The rectangle runs from (1,1) to the page's right edge at height 20; on an A4
                // page 595 wide that is a 594 by 19 strip along the bottom.
                sap.SetVisibleSignature(new iTextSharp.text.Rectangle(1, 1, size.Right, 20), 1, null); // linha inferior
                // Closing the stamper computes and writes the signature, so the crypto and
                // appearance must be set before this call.
                stamp.Close();
                fsDest.Close();

                ms.Close();         
                ms.Dispose();

                b.Dispose();
                return "OK";
            }
            catch (Exception ex)
            {
                // FileMode.Create has already truncated the destination, so after a failure the
                // file may be empty or partial.
                if (fsDest != null) fsDest.Close();
                // Every exception, including a bad image or missing PDF, gets the same certificate
                // prefix, so only the bracketed message tells the causes apart.
                return "ERRO: Certificado Invalido. [" + ex.Message.ToString() + "]";
            }
        }

        /// <summary>
        /// Signs page 1 with a vertical strip on the right edge showing the text "Arquivo assinado
        /// digitalmente por: " followed by Nomes, drawn into a bitmap.
        /// </summary>
        public string AssinarL(string ArqPDForig, string ArqPDFdest, string ArqPFX, string SenhaPFX, string Sistema, string Nomes)
        {
            Cert cert = null;
            FileStream fsDest = null;
            try
            {
                cert = new Cert(ArqPFX, SenhaPFX);

                String str = "Arquivo assinado digitalmente por: " + Nomes;
                String fontfamily = "Lucida Sans";
                System.Drawing.Font font = new System.Drawing.Font(fontfamily, 6, GraphicsUnit.Point);
                // 20 pixels wide and 715 tall: a narrow column that becomes the right-side
                // signature strip.
                Bitmap bmp = new Bitmap(20, 715);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    SolidBrush Bkg = new SolidBrush(System.Drawing.Color.FromArgb(255, 255, 255));
                    g.FillRectangle(Bkg, 0, 0, bmp.Width, bmp.Height);
                    Bkg.Dispose();
                    // Moving the origin to the centre (10, 357) and rotating 270 degrees makes
                    // text run from bottom to top; x = -350 starts it near the bottom edge.
                    g.TranslateTransform(bmp.Width / 2, bmp.Height / 2);
                    g.RotateTransform(270);
                    g.MeasureString(str, font);
                    if (str.Length < 155)
                    {
                        g.DrawString(str, font, System.Drawing.Brushes.Black, -350, -12);
                        g.DrawString("", font, System.Drawing.Brushes.Black, -350, 0);
                    }
                    else
                    {
                        g.DrawString(str.Substring(0, 154), font, System.Drawing.Brushes.Black, -350, -12);
                        g.DrawString(str.Substring(154, str.Length - 154), font, System.Drawing.Brushes.Black, -350, 0);
                    }
                }
                font.Dispose();

                MemoryStream ms = new MemoryStream();
                bmp.Save(ms, ImageFormat.Jpeg);

                MetaData metaData = new MetaData();
                metaData.Author = "Empresa Exemplo S/A";
                metaData.Subject = str;
                metaData.Creator = "Empresa Exemplo S/A";
                metaData.Producer = Sistema;

                PdfReader reader = new PdfReader(ArqPDForig);
                fsDest = new FileStream(ArqPDFdest, FileMode.Create, FileAccess.Write);
                PdfStamper stamp = PdfStamper.CreateSignature(reader, fsDest, '\0', null, true);
                stamp.MoreInfo = metaData.getMetaData();
                stamp.XmpMetadata = metaData.getStreamedMetaData();
                PdfSignatureAppearance sap = stamp.SignatureAppearance;

                sap.Acro6Layers = true;
                sap.SetCrypto(cert.Akp, cert.Chain, null, PdfSignatureAppearance.WincerSigned);
                if (bmp != null)
                {
                    sap.Layer2Text = "";
                    sap.Image = iTextSharp.text.Image.GetInstance(ms.ToArray());
                }

                iTextSharp.text.Rectangle size = reader.GetPageSize(1);
                // A 20-unit-wide strip covering the full page height at the right edge of page 1.
                sap.SetVisibleSignature(new iTextSharp.text.Rectangle(size.Right - 20, size.Bottom, size.Right, size.Top), 1, null); // linha lateral direita

                stamp.Close();
                fsDest.Close();

                ms.Close();
                ms.Dispose();

                bmp.Dispose();
                return "OK";
            }
            catch (Exception ex)
            {
                if (fsDest != null) fsDest.Close();
                return "ERRO: Certificado Invalido. [" + ex.Message.ToString() + "]";
            }
        }

        /// <summary>
        /// Signs without SetVisibleSignature, so the signature field has no appearance on any page.
        /// </summary>
        public string Assina(string ArqPDForig, string ArqPDFdest, string ArqPFX, string SenhaPFX, string Sistema)
        {
            Cert cert = null;
            FileStream fsDest = null;
            try
            {
                cert = new Cert(ArqPFX, SenhaPFX);

                MetaData metaData = new MetaData();
                metaData.Author = "Empresa Exemplo S/A";
                metaData.Subject = "Arquivo assinado digitalmente.";
                metaData.Creator = "Empresa Exemplo S/A";
                metaData.Producer = Sistema;

                PdfReader reader = new PdfReader(ArqPDForig);
                fsDest = new FileStream(ArqPDFdest, FileMode.Create, FileAccess.Write);
                PdfStamper stamp = PdfStamper.CreateSignature(reader, fsDest, '\0', null, true);
                stamp.MoreInfo = metaData.getMetaData();
                stamp.XmpMetadata = metaData.getStreamedMetaData();
                PdfSignatureAppearance sap = stamp.SignatureAppearance;

                sap.Acro6Layers = true;
                sap.SetCrypto(cert.Akp, cert.Chain, null, PdfSignatureAppearance.WincerSigned);
                stamp.Close();
                fsDest.Close();

                return "OK";
            }
            catch (Exception ex)
            {
                if (fsDest != null) fsDest.Close();
                return "ERRO: Certificado Invalido. [" + ex.Message.ToString() + "]";
            }
        }

        //Metadata
        private class MetaData
        {

            /// <summary>
            /// Backs both the PDF info dictionary and the XMP packet, so both carry the same
            /// values.
            /// </summary>
            private NullValueDictionary<string, string> info = new NullValueDictionary<string, string>();

            public NullValueDictionary<string, string> Info
            {
                get { return info; }
                set { info = value; }
            }

            public string Author
            {
                get { return info["Author"]; }
                // Every setter calls Add, so assigning the same property twice relies on how
                // NullValueDictionary.Add handles an existing key.
                set { info.Add("Author", value); }
            }

            public string Title
            {
                get { return info["Title"]; }
                set { info.Add("Title", value); }
            }

            public string Subject
            {
                get { return info["Subject"]; }
                set { info.Add("Subject", value); }
            }

            public string Keywords
            {
                get { return info["Keywords"]; }
                set { info.Add("Keywords", value); }
            }

            public string Producer
            {
                get { return info["Producer"]; }
                set { info.Add("Producer", value); }
            }

            public string Creator
            {
                get { return info["Creator"]; }
                set { info.Add("Creator", value); }
            }

            /// <summary>
            /// Returns the field itself, not a copy, so later setter calls also change what the
            /// stamper received.
            /// </summary>
            public NullValueDictionary<string, string> getMetaData()
            {
                return info;
            }

            public byte[] getStreamedMetaData()
            {
                MemoryStream os = new MemoryStream();
                XmpWriter xmp = new XmpWriter(os, info);
                // Closing the writer finishes the XMP packet in os; reading os before this would
                // yield incomplete bytes.
                xmp.Close();
                return os.ToArray();
            }
        }
        

        //
        // Classe certificate manipula um certificado digital e informa a chain e chave default do mesmo
        // carrega o arquivo a partir de um *.pfx e *.p12
        //
        private class Cert
        {
            private String path = "";
            private String password = "";
            private AsymmetricKeyParameter akp;
            private X509Certificate[] chain;

            public X509Certificate[] Chain
            {
                get { return chain; }
            }
            //access methods
            public AsymmetricKeyParameter Akp
            {
                get { return akp; }
            }

            public String Path
            {
                get { return path; }
            }

            public String Password
            {
                get { return password; }
                set { password = value; }
            }

            /// <summary>
            /// Leaves path and password empty and loads no key, so Akp and Chain stay null.
            /// </summary>
            public Cert()
            {
            }

            public Cert(String cpath)
            {
                // The password stays "", which reaches Load as an empty char array.
                path = cpath;
                processCert();
            }
            public Cert(String cpath, String cpassword)
            {
                path = cpath;
                Password = cpassword;
                processCert();
            }

            //processa o certificado 
            private void processCert()
            {
                String al = null;
                Pkcs12Store p12 = new Pkcs12StoreBuilder().Build();
                p12.Load(new System.IO.FileStream(Path, System.IO.FileMode.Open, System.IO.FileAccess.Read), password.ToCharArray());
                System.Collections.IEnumerator aliasesIn = p12.Aliases.GetEnumerator();
                // Stops at the first alias that holds a private key; if none does, the loop ends
                // with the last alias still in al.
                while (aliasesIn.MoveNext())
                {
                    al = (string)aliasesIn.Current;//use first alias with public and private keys
                    if (p12.IsKeyEntry(al)) //Returns true if the alias refers to a an entry containing a key
                        break;
                }
                // The chain is copied out of the BouncyCastle entries in the order the store
                // returns it.
                akp = p12.GetKey(al).Key;
                X509CertificateEntry[] pc = p12.GetCertificateChain(al);
                chain = new X509Certificate[pc.Length];
                for (int i = 0; i < pc.Length; i++)
                    chain[i] = pc[i].Certificate;
            }

        }


    }
}
