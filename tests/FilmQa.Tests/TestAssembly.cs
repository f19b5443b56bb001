using Xunit;

// Windows Forms and Mono's GDI+ (libgdiplus, pango) are not safe to use from several threads at
// once: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
