using System.Runtime.InteropServices;

[assembly: Guid("2bf698df-bc8c-4155-b291-3b55ef076e1d")]
