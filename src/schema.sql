-- The practice databases, loaded by a superuser: core (settings, doctor groups), clinical
-- (measurements) and content (postcodes), owned by the role the practice program logs in as.
CREATE ROLE medione LOGIN PASSWORD 'medione';
CREATE DATABASE medionecore OWNER medione;
CREATE DATABASE medioneclinical OWNER medione;
CREATE DATABASE medionecontent OWNER medione;

\c medionecore
SET ROLE medione;
CREATE TABLE setting (name text PRIMARY KEY, value text NOT NULL);
CREATE TABLE doctorgroup (id integer PRIMARY KEY, name text NOT NULL);

\c medioneclinical
SET ROLE medione;
CREATE TABLE measure (patientguid uuid NOT NULL, deletedguid uuid, type text NOT NULL, measurement text,
                      measurement_datetime timestamp NOT NULL);

\c medionecontent
SET ROLE medione;
CREATE TABLE postcode (postcode text NOT NULL, suburb text NOT NULL, state text NOT NULL);
