/*
 * Checks the geodesy classes against known coordinates: UTM grid points turned back into latitude
 * and longitude, a distance on the ellipsoid, a datum shift onto WGS 84, and the spherical and
 * ellipsoidal Mercator forward transforms. Datums are looked up by name through MapDatumUtils,
 * which returns one and the same instance for "WGS 84" and "WGS84".
 */
using System;
using SynoLix;
using Xunit;

namespace Tests
{
    public class GeodesyTests
    {
        [Fact]
        public void UtmGridPointsToLatLon()
        {
            UTM utm = new UTM(new MapDatumUtils("WGS 84").MapDatum);
            double lon = 0, lat = 0;
            utm.UTM2LatLon("31U", 448251.857, 5411939.347, ref lon, ref lat);
            Assert.Equal(48.85826, lat, 6);
            Assert.Equal(2.29450, lon, 6);
            // OziExplorer's zone letters: Z north, A south of the equator
            utm.UTM2LatLon("33A", 500000, 10000000 - 5538630.70, ref lon, ref lat);
            Assert.Equal((-50.0, 15.0), (Math.Round(lat, 5), Math.Round(lon, 5)));
            // Setting the central meridian and a zero false northing by hand bypasses the zone
            // string, so the same 5538630.70 m now lands at 50°N.
            utm.CentralMeridian = 15;
            utm.FalseNorthing = 0;
            utm.EasNor2LatLon(500000, 5538630.70, ref lon, ref lat);
            Assert.Equal(50.0, lat, 5);
        }

        [Fact]
        public void EllipsoidDistanceBetweenFlindersPeakAndBuninyong()
        {
            Ellipsoid ellipsoid = new Ellipsoid();
            // Southern latitudes are negative, and degrees, minutes and seconds fold into
            // decimals: 37 + 57/60 + 3.72030/3600 gives -37.951033.
            ellipsoid.latitude = -(37 + 57 / 60.0 + 3.72030 / 3600);
            ellipsoid.longitude = 144 + 25 / 60.0 + 29.52440 / 3600;
            ellipsoid.latitude2 = -(37 + 39 / 60.0 + 10.15610 / 3600);
            ellipsoid.longitude2 = 143 + 55 / 60.0 + 35.38390 / 3600;
            Assert.Equal(54972.271, ellipsoid.GetDistance(), 2);
        }

        [Fact]
        public void DatumShiftToWgs84()
        {
            double lat = 0, lon = 0;
            new MapDatumUtils("European 1950").FromMapDatum(48.85, 2.35, ref lat, ref lon);
            Assert.Equal(48.849085, lat, 4);
            Assert.Equal(2.348714, lon, 4);
            new MapDatumUtils("WGS84").FromMapDatum(48.85, 2.35, ref lat, ref lon);
            Assert.Equal((48.85, 2.35), (lat, lon));
            Assert.Same(MapDatumUtils.GetMapDatum("WGS 84"), MapDatumUtils.GetMapDatum("WGS84"));
        }

        [Fact]
        public void MercatorTransform()
        {
            // Longitude comes first and passes straight into x. At 45° latitude, y is
            // ln(tan(67.5°)) = 0.881373587 on the unit sphere.
            new MercatorProjection().Transform(Math.PI / 2, Math.PI / 4, out double x, out double y);
            Assert.Equal((Math.PI / 2, 0.881373587), (x, Math.Round(y, 9)));
            ((MercatorProjection)new MercatorEllipsoidProjection(MapDatumUtils.GetMapDatum("WGS84"))).Transform(0, Math.PI / 4, out x, out y);
            // The result is in equatorial radii, so multiplying by 6378137 m gives metres.
            Assert.Equal(5591295.92, y * 6378137, 2);
        }
    }
}
