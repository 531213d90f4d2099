// Stand-in for the client program: leaves a "started" file in its working folder.
using System.IO;

class Client {
    static void Main() {
        File.WriteAllText("started", "");
    }
}
