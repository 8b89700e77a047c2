// Stand-in for the desktop application's pipe server, not that application.
// Her cerceveyi bir satir olarak yazar; selamlamadan sonrakileri oldugu gibi geri gonderir.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

string pipeAdi = args[0];
while (true)
{
    using var pipe = new NamedPipeServerStream(pipeAdi, PipeDirection.InOut, 1, PipeTransmissionMode.Byte);
    pipe.WaitForConnection();
    bool merhaba = true;
    byte[] len = new byte[4];
    try
    {
        // Kopru baglantiyi kapatana kadar cerceve oku.
        while (pipe.ReadAtLeast(len, 4, false) == 4)
        {
            byte[] govde = new byte[BitConverter.ToUInt32(len, 0)];
            pipe.ReadExactly(govde);
            Console.WriteLine(Encoding.UTF8.GetString(govde));
            if (merhaba)
            {
                merhaba = false;
                continue;
            }
            pipe.Write(len);
            pipe.Write(govde);
            pipe.Flush();
        }
    }
    catch (IOException) { }
}
