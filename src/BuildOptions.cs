/*
 * Holds one build-time constant: a public key string built into the library.
 */
namespace NordeLix {
    internal static class BuildOptions {
        public const string RawPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEbQbLS5QW3sMx0sN/wwUaGAGm/c0y2Hf+VzXBskyk6+ikJLR5f7U7V+ubJeR5Ge6xxclbboPb0m22O1Otfhtjkg==";
    }
}
