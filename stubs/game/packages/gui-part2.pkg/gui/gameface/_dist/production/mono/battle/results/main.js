/* stand-in: stock battle results script */
