/*
 * Checks two Venta calls that use no test database. The PNG from GenerarCodigoQR must decode back
 * to the same text as a QR code, and ValidaConexion must return 1.
 */
using System.Drawing;
using System.IO;
using Xunit;
using ZXing;

public class CodigoQRTests
{
	[Fact]
	public void GenerarCodigoQR_ElPngSeLeeComoElTexto() {
		string sTexto = "01NVEN000001|312.80|Gracias por su compra";
		byte[] bImagen = new Venta().GenerarCodigoQR(sTexto);

		// The bytes are loaded as a Bitmap, so the test also fails if they are not a readable
		// image.
		using (Bitmap bmpImagen = new Bitmap(new MemoryStream(bImagen))) {
			Result rResultado = new BarcodeReader().Decode(bmpImagen);
			Assert.NotNull(rResultado);
			Assert.Equal(BarcodeFormat.QR_CODE, rResultado.BarcodeFormat);
			Assert.Equal(sTexto, rResultado.Text);
		}
	}

	[Fact]
	public void ValidaConexion_RespondeUno() {
		Assert.Equal(1, new Venta().ValidaConexion());
	}
}
