/*
 * Passes the TcmbKurProfili profile and args to KurulumAraci; its awaited result becomes the
 * process exit code.
 */
using Erp.Kurulum;
using TcmbKur.Kurulum;

return await KurulumAraci.CalistirAsync(TcmbKurProfili.Olustur(), args);
