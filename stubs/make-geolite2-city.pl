#!/usr/bin/perl
# Stand-in for MaxMind's GeoLite2 City database (not shipped here): writes GeoLite2-City.mmdb beside
# this script, in the GeoLite2-City format, holding only the documentation ranges below.
# Needs Debian's libmaxmind-db-writer-perl. Run: perl stubs/make-geolite2-city.pl
use strict;
use warnings;
use File::Basename qw(dirname);
use MaxMind::DB::Writer::Tree;

my %types = (
    city         => 'map',
    continent    => 'map',
    country      => 'map',
    subdivisions => [ 'array', 'map' ],
    names        => 'map',
    en           => 'utf8_string',
    code         => 'utf8_string',
    iso_code     => 'utf8_string',
);

my $tree = MaxMind::DB::Writer::Tree->new(
    ip_version               => 6,
    record_size              => 24,
    database_type            => 'GeoLite2-City',
    languages                => ['en'],
    description              => { en => 'Kortex test ranges' },
    map_key_type_callback    => sub { $types{ $_[0] } },
    remove_reserved_networks => 0,
);

# network => [country code, country, continent code, continent, region code, region, city]
my %ranges = (
    '192.0.2.0/24'    => [ 'DE', 'Germany',       'EU', 'Europe',        'BE', 'Berlin',        'Berlin' ],
    '198.51.100.0/24' => [ 'US', 'United States', 'NA', 'North America', 'CA', 'California',    'San Francisco' ],
    '203.0.113.0/24'  => [ 'FR', 'France',        'EU', 'Europe',        'IDF', 'Ile-de-France', 'Paris' ],
    '2001:db8::/32'   => [ 'JP', 'Japan',         'AS', 'Asia',          '13', 'Tokyo',         'Tokyo' ],
);

for my $network ( sort keys %ranges ) {
    my ( $country_code, $country, $continent_code, $continent, $region_code, $region, $city ) = @{ $ranges{$network} };
    $tree->insert_network(
        $network,
        {
            city         => { names => { en => $city } },
            continent    => { code => $continent_code, names => { en => $continent } },
            country      => { iso_code => $country_code, names => { en => $country } },
            subdivisions => [ { iso_code => $region_code, names => { en => $region } } ],
        }
    );
}

my $file = dirname(__FILE__) . '/GeoLite2-City.mmdb';
open my $fh, '>:raw', $file or die "$file: $!";
$tree->write_tree($fh);
close $fh;
print "wrote $file\n";
