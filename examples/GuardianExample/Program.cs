namespace GuardianExample
{
    // Keeps the programs of guardian.cfg (next to the exe) running
    class Program
    {
        static void Main(string[] args)
        {
            GuardianLib.GuardianLib.Run();
        }
    }
}
