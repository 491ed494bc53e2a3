namespace LorreRel
{
    public class TcpForwarder
    {
    }
}
