/*
 * Declares a WCF service contract of five operations: three take a database-type and connection
 * string and return strings, one returns bytes for given text, one returns an int.
 */
using System.Web;
using System.ServiceModel;

[ServiceContract]
public interface IService
{
    [OperationContract]
    byte[] GenerarCodigoQR(string strQRCodeInfo);

    [OperationContract]
    int ValidaConexion();

    [OperationContract]
    string GeneraNotaVenta(string xml, string tipoBD, string conexionBD);

    [OperationContract]
    string GeneraPagoNotaDeVenta(string xml, string tipoBD, string conexionBD, string folio);

    [OperationContract]
    string FolioReferencia(string tipoBD, string conexionBD);
}
