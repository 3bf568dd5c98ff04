plugins['impinj220'] = { main: '{{{maintemplate}}}' };
