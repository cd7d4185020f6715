/*
 * Each test drives the real clAPDF through inAPDF, as a COM client would, and reads the signed
 * output back with iTextSharp. The constructor writes a fresh two-page A4 source PDF into a
 * private temporary directory, and Dispose deletes that directory. A test signs orig into dest,
 * expects the string "OK", and then checks the file. AssinaturaValida checks that there is exactly
 * one valid signature by the test certificate and returns its widget position. Failures are
 * checked only through the returned text, which starts with "ERRO: Certificado Invalido. [".
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using belriLia;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace belriLia.Tests
{
    // Cada teste chama o clAPDF real pela interface inAPDF, como um cliente COM o liga, e le o que
    // ele gravou com o PdfReader da propria biblioteca.
    public class clAPDFTests : IDisposable
    {
        const string Senha = "senha123";
        // PNG de 8 x 4 pixels em base64, quebrado em linhas CRLF como os clientes o enviam.
        const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAECAIAAAA8r+mn\r\nAAAAEUlEQVR4nGM4ISeHFTFQTwIAbv4ggUBHKgEAAAAASUVORK5CYII=";

        readonly inAPDF apdf = new clAPDF();
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own directory and
        /// never sees another test's files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly string pfx, orig, dest;

        public clAPDFTests()
        {
            Directory.CreateDirectory(dir);
            // The certificate is read from the test assembly's folder, so teste.pfx must be copied
            // there.
            pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "teste.pfx");
            orig = Path.Combine(dir, "orig.pdf");
            dest = Path.Combine(dir, "dest.pdf");
            Document doc = new Document(PageSize.A4);
            PdfWriter.GetInstance(doc, new FileStream(orig, FileMode.Create));
            doc.Open();
            doc.Add(new Paragraph("Pagina 1"));
            doc.NewPage();
            doc.Add(new Paragraph("Pagina 2"));
            // Closing the document finishes the file before any test reads it.
            doc.Close();
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // Le a unica assinatura do PDF gravado, confere que ela e valida e devolve sua posicao.
        float[] AssinaturaValida(PdfReader reader)
        {
            AcroFields af = reader.AcroFields;
            string nome = Assert.Single(af.GetSignatureNames());
            PdfPkcs7 pk = af.VerifySignature(nome);
            Assert.True(pk.Verify());
            Assert.Contains("CN=Teste belriLia", pk.SigningCertificate.SubjectDN.ToString());
            // Each widget gives five numbers: page, left, bottom, right and top.
            return af.GetFieldPositions(nome).ToArray();
        }

        [Fact]
        public void Versao_DaAVersaoDoComponente()
        {
            Assert.Equal("1.01", apdf.Versao());
        }

        [Fact]
        public void Assina_AssinaturaInvisivelEmAtualizacaoIncremental()
        {
            Assert.Equal("OK", apdf.Assina(orig, dest, pfx, Senha, "MeuSistema"));

            PdfReader reader = new PdfReader(dest);
            float[] pos = AssinaturaValida(reader);
            // A top equal to the bottom means the widget has no height, so the signature is
            // invisible.
            Assert.Equal(0f, pos[3] - pos[1]);
            Assert.Equal("Empresa Exemplo S/A", reader.Info["Author"]);
            Assert.Equal("Arquivo assinado digitalmente.", reader.Info["Subject"]);
            Assert.Contains("<pdf:Producer>MeuSistema</pdf:Producer>", Encoding.UTF8.GetString(reader.Metadata));
            byte[] antes = File.ReadAllBytes(orig);
            // Incremental update: dest must begin with every byte of orig, unchanged.
            Assert.Equal(antes, File.ReadAllBytes(dest).Take(antes.Length));
        }

        [Fact]
        public void Assinar_ImagemNaFaixaInferiorDaPagina1()
        {
            Assert.Equal("OK", apdf.Assinar(orig, dest, pfx, Senha, "MeuSistema", Png));

            PdfReader reader = new PdfReader(dest);
            // Expected: page 1, from (1, 1) to the page's right edge at height 20, a strip along
            // the bottom.
            Assert.Equal(new float[] { 1, 1, 1, reader.GetPageSize(1).Right, 20 }, AssinaturaValida(reader));
        }

        [Fact]
        public void AssinarL_FaixaVerticalNaDireitaDaPagina1()
        {
            Assert.Equal("OK", apdf.AssinarL(orig, dest, pfx, Senha, "MeuSistema", "Fulano de Tal"));

            PdfReader reader = new PdfReader(dest);
            Rectangle pagina = reader.GetPageSize(1);
            // A strip 20 points wide on the right edge, running the full height of page 1.
            Assert.Equal(new float[] { 1, pagina.Right - 20, pagina.Bottom, pagina.Right, pagina.Top }, AssinaturaValida(reader));
            Assert.Equal("Arquivo assinado digitalmente por: Fulano de Tal", reader.Info["Subject"]);
        }

        [Fact]
        public void AssinarL_NomesLongosVaoParaASegundaLinha()
        {
            // Only checks that a 200-character name still gives "OK".
            Assert.Equal("OK", apdf.AssinarL(orig, dest, pfx, Senha, "MeuSistema", new string('N', 200)));
        }

        [Fact]
        public void Falhas_DevolvemErroComAMensagem()
        {
            Assert.StartsWith("ERRO: Certificado Invalido. [", apdf.Assina(orig, dest, pfx, "errada", "MeuSistema"));
            // A missing source PDF produces the same message as a wrong password.
            Assert.StartsWith("ERRO: Certificado Invalido. [", apdf.Assina(Path.Combine(dir, "nao.pdf"), dest, pfx, Senha, "MeuSistema"));
            Assert.StartsWith("ERRO: Certificado Invalido. [", apdf.Assinar(orig, dest, pfx, Senha, "MeuSistema", "nao e base64!"));
        }

        [Fact]
        public void FixBase64ForImage_TiraSoParesCRLFEEspacos()
        {
            // The outer spaces, the inner space and the "\r\n" pair are removed, while the lone
            // "\n\r" and the tab are kept.
            Assert.Equal("ab+/cd\n\re\tf=", new clAPDF().FixBase64ForImage(" ab+/\r\ncd\n\r e\tf= "));
        }
    }
}
