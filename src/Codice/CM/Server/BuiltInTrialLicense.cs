/*
 * Supplies two built-in license blobs, one per edition, stored as Base64 text and decoded only
 * when requested. Each getter decodes its constant again on every call, so callers get a fresh
 * byte array each time and nothing they do to it affects later calls.
 */
using System;

namespace Codice.CM.Server
{
    public static class BuiltInTrialLicense
    {
        public static byte[] GetEnterpriseLicenseData() {
            // Convert.FromBase64String allocates a new array on each call, so no decoded copy is
            // cached or shared between callers.
            return Convert.FromBase64String(Enterprise);
        }

        public static byte[] GetTeamLicenseData() {
            return Convert.FromBase64String(Team);
        }

        /// <summary>
        /// The constant is opaque data read only through the getters. Any edited character changes
        /// the decoded bytes, and a character that is not valid Base64 makes FromBase64String throw
        /// FormatException.
        /// </summary>
        const string Enterprise =
            "sGXSBFu1ZGnX7q8qENO8pYHm8GPSupkmZoiruZG/Kh/q5MJ9WhsxdAXZ1rkpAMOK7Zt4pb0+9ijWXbiiEIkaJIgyaxUSRI6+qisIgeUj9/0ha1fqCMMYNUXDzU/8FWQI+9q7WnJnhOXleEG8ridOy2KvjSW7f9J6Lr0MZ56Nj93giPPyFzFmtnUVGaEPDdCalGkHyrc7QLOWAK3PioHDjr5XTJLEENPcX7wkmaoJ7ALKCXhtHgTe4bY27w7ZnKolstjfYOWTGn0dswEoIBQE45Ck8D0FVIAMJQOG27VADSav6n9ZvE4VHIr4MRlBnsdfpq9iLZtflLg7ZH4BSgGwrLlyDOAN1GHK765LCypNGYyqc33KU1x0LKxeFNZbi3oLyrEPTdnDYOyrjRVHIOp/Mj5/NHV4hGqs5kh7aMw25vLg+AwejkiRNH6hT8Nuj6BMxy1wEhJPa4rbLQiSP/apQAbygyv4NXjbUeLTAxgEbqbQDDDjbxX6jSl/7HF+uzDQTfuupLEMnJz73PDAnw1T1ZXDuKis2tb7WF95l6s3O+QMM9ud3Xd2uSQ/YECohJGmV/WJNeMcld0NDpaaS5uX4WLjjm05IQI039mbW3lEEPH5AF7pd8qIcgtT96E787krhvejNMTZllLM9K2lxnBGdP9R70+gI6Vza60GMEubXzhmh86xfMTWV7trcfOmmFLpHf0pe9ziDIEJ3Gk4WHiE/lf3SzdsdZwiansV3HcLdgtknwa2f1TzO6WHjd7L3We5IiORCBC0EScI2ywBulgQ7/bpv2v9KTpG0556zS3HaxxycldJNWZu0UKKUdH4Ht1OgYThFQMMd7Qg3YgN1h9fdTokmQWw0CEG4AeFHE60f7E=";

        const string Team =
            "YrfVtyEhpK2dpcmfXm9pWWFO1NG8SFtWerT3VMOnqUSjw+yboff3eQXZ1rkpAMOK7Zt4pb0+9ijWXbiiEIkaJIgyaxUSRI6+qisIgeUj9/0ha1fqCMMYNUXDzU/8FWQI+9q7WnJnhOXleEG8ridOy2KvjSW7f9J6Lr0MZ56Nj93giPPyFzFmtnUVGaEPDdCalGkHyrc7QLOWAK3PioHDjr5XTJLEENPcX7wkmaoJ7ALKCXhtHgTe4bY27w7ZnKolstjfYOWTGn0dswEoIBQE45Ck8D0FVIAMJQOG27VADSav6n9ZvE4VHIr4MRlBnsdfpq9iLZtflLg7ZH4BSgGwrOnmKpAfR6W4JfFHJO7o+yXARXk7f8x3rO/b4pgOKtXAJ4bL1ytN5O6b+b9cMz7lJDdHybGtbLcOWp165F2A1poBVUy3p+pg6kayIPcWsIv8+gUogbz1b8opkHh8XxGysW85te4wsEFvpLxMFfnng/7uy9/m1cv6/xTHBafzKU3pzOaymKmfqzyw0N5EMw8cfzxqMPVbhy3RX1S2BP+nw6yRYtaqrsV2t/IPjHD0RrnMKFsGtVzVLfSQKmEcYiRlUJtaw0Sn1YS6DA3GFF0a0dLx24/Xg8ZKPvg6cZM6wYaITY/KDPBoVRSmNbYLyThtMp2q4lrbttgWF1v4QV7m157+zUMTCOfg0iF3VLYPas0ZyGoQdKIOuLrLW9CRn8KjPW0hIPFZCkZ8v5AkQe8trYTgdNt0TvTQaTIXJq/OHNfxMRf+Z+ZGPqndK26hVxHZkK/6k90q/k8R4IzrqCqHF0lRBn82SlBDfk189qulcaPjhgmg0gwvSGOwFoiNWsZSbuIJD4UlayGrpmSGVlFI7nI=";
    }
}
