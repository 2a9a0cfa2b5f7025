using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace nfsecomum
{
    /// <summary>
    /// Validação de um XML contra o esquema que acompanha o plugin.
    /// </summary>
    public static class ValidadorXml
    {
        /// <summary>
        /// Valida doc contra o arquivo arquivoXsd da pasta da aplicação; lança uma exceção com todos os erros.
        /// </summary>
        public static void ValidaXML(string ns, string arquivoXsd, XmlDocument doc)
        {
            XmlSchemaSet esquemas = new XmlSchemaSet();
            esquemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivoXsd));
            doc.Schemas = esquemas;

            StringBuilder erros = new StringBuilder();
            doc.Validate((sender, e) => erros.AppendLine(e.Message));

            if (erros.Length > 0)
                throw new XmlSchemaValidationException("XML inválido para " + arquivoXsd + ":\r\n" + erros);
        }
    }
}
