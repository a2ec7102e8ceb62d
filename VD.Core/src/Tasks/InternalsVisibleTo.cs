using System.Runtime.CompilerServices;

// The download tests inject the scheduler's clock and create private TaskManager instances.
[assembly: InternalsVisibleTo("Downloads.Tests")]
