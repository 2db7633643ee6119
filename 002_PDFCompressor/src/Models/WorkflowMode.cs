namespace PDFCompressor
{
    // The home screen's three workflows, each with its own monthly free limit in FreeTierTracker.
    public enum WorkflowMode
    {
        SingleCompress,
        MultiplePrep,
        PortalWizard
    }
}
