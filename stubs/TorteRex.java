// Stand-in for the TorteRex connector, which is not part of this project: prints one line on
// standard output and one on standard error, then reads standard input until it closes, so it
// runs until the service kills it.
public class TorteRex {
    public static void main(String[] args) throws java.io.IOException {
        System.out.println("Connector stand-in started");
        System.err.println("Connector stand-in has no real connector behind it");
        while (System.in.read() != -1) {
        }
    }
}
