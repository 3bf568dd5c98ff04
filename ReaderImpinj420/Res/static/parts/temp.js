plugins['impinj420'] = { main: '{{{maintemplate}}}' };
