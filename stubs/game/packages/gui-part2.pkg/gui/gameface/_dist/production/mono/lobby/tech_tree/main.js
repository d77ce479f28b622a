/* stand-in: stock tech tree script */
