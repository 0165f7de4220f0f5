// Start of the placeholder helper: the sync worker runs this exe and talks to it in JSON lines.
static class Helper
{
    static void Main() { CloudFiles.Run(); }
}
